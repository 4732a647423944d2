// Does the host's part, as BepInEx does inside the game: finds the [BepInPlugin] class in the
// plugin's assembly and adds it to a new GameObject, so its Awake runs; then prints the game methods
// that were patched, one a line.
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

Type plugin = typeof(EquipmentExperience.Plugin).Assembly.GetTypes()
    .Single(type => type.IsDefined(typeof(BepInPlugin), false));
new GameObject("BepInEx_Manager").AddComponent(plugin);

foreach (var method in Harmony.GetAllPatchedMethods())
    Console.WriteLine($"{method.DeclaringType.Name}.{method.Name}({string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name))})");

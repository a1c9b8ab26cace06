// The start: does the host's part (mod loader, engine, game) through the stand-ins in stubs/ and no more.
// Usage: dotnet run --project example -- <game folder> < lines.txt
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

Paths.ConfigPath = Path.Combine(Path.GetFullPath(args.Length > 0 ? args[0] : "game"), "BepInEx", "config");

List<string> lines = new List<string>();
for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
    if (line.Length > 0) lines.Add(line);
if (lines.Count == 0) return;

// A scene's static text, placed on its components before the plugin and its hooks exist.
GameObject scene = new GameObject("Scene");
scene.SetActive(false);
Text sceneText = scene.AddComponent<Text>();
TextMeshProUGUI sceneTmp = scene.AddComponent<TextMeshProUGUI>();
sceneText.text = lines[0];
sceneTmp.text = lines[0];

// The loader adds the plugin as a component; the engine then calls its Awake.
GameObject manager = new GameObject("BepInEx_Manager");
GokuVegetaZhCN.Plugin plugin = manager.AddComponent<GokuVegetaZhCN.Plugin>();

InputField input = new GameObject("InputField").AddComponent<InputField>();
input.textComponent = new GameObject("Text") { parent = input.gameObject }.AddComponent<Text>();

for (int i = 0; i < lines.Count; i++)
{
    string token = "EXAMPLE_LINE_" + i;
    Language.currentLanguage.SetStringByToken(token, lines[i]);

    Text text = new GameObject("Text").AddComponent<Text>();
    text.text = lines[i];
    TextMeshProUGUI tmp = new GameObject("TMP").AddComponent<TextMeshProUGUI>();
    tmp.SetText(lines[i]);
    input.textComponent.text = lines[i];
    bool cjkFallback = tmp.font.fallbackFontAssetTable != null && tmp.font.fallbackFontAssetTable.Count > 0;

    Console.WriteLine("Language:  " + Language.GetString(token));
    Console.WriteLine("Text:      " + text.text + "  [font: " + text.font.name + "]");
    Console.WriteLine("TMP:       " + tmp.text + "  [CJK fallback: " + (cjkFallback ? "yes" : "no") + "]");
    Console.WriteLine("Input:     " + input.textComponent.text);
}

scene.SetActive(true);
Console.WriteLine("On enable: " + sceneText.text + " | " + sceneTmp.text);

for (int frame = 0; frame < 45; frame++)
{
    Time.realtimeSinceStartup += 1f;
    manager.SendMessage("Update");
}
UnityEngine.Object.Destroy(plugin);

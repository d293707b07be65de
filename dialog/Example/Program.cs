using System;
using BravoTra.Diagnostics;

// Shows CrashDialog for a prompt in the mode named on the command line (Crash when none) and prints the player's answer.
var mode = args.Length > 0 ? (CrashPromptMode)Enum.Parse(typeof(CrashPromptMode), args[0], true) : CrashPromptMode.Crash;
var preview = "Sky Carpet 1.0.0 (dotnet), crash in game loop\nSystem.InvalidOperationException: An example crash\n   at Example.Main()\n\nRecent log:\n2026-01-01 12:00:00.000 [INFO] (1) Started";
var answer = CrashDialog.Show(new CrashPrompt(mode, "Sky Carpet", preview, false));
Console.WriteLine(answer?.ToString() ?? "No answer");

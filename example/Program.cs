using System;
using System.IO;
using PeakReactionAudio.Example;

// The game's folder is the working directory: the plug-in's config file is made under it.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
using var host = new GameHost();
host.LoadPlugin();
if (!host.WaitReady(TimeSpan.FromSeconds(30))) Console.WriteLine("Clips were not prepared within 30 s; acting anyway.");
foreach (var word in args)
    Console.WriteLine(host.Act(word) is { } seen ? $"{word}: {seen}" : $"{word}: unknown event, skipped");
host.Quit();
Console.WriteLine($"After quitting: recorder TransmitEnabled={host.Recorder.TransmitEnabled}, " +
    $"VoiceDetection={host.Recorder.VoiceDetection}; DSP VAD={host.Dsp.VAD}");

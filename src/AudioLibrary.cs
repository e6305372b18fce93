/*
 * Loads reaction sound files from one folder per reaction, converts each to mono PCM, and keeps
 * resampled copies for each output rate that is requested. Load runs as a coroutine and sets Ready
 * when it finishes; PrepareRequestedRates waits for that before it works through the rates queued
 * by RequestRate. One PcmBudget is charged for both the source samples and every resampled
 * variant, so a rate can be refused for some clips once the cache is full. Select picks only among
 * clips that already hold a variant at the asked rate, and Accepted records the clip that Select
 * passes on to ClipChoice.Next as the previous pick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using PeakReactionAudio.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace PeakReactionAudio;

internal sealed class AudioAsset
{
    /// <summary>
    /// Samples keyed by sample rate. The constructor seeds this with the source rate, so a clip can
    /// be used at its own rate at once.
    /// </summary>
    public Dictionary<int, float[]> Variants { get; } = new();
    public AudioAsset(string path, int rate, float[] mono) { Path = path; SourceRate = rate; Mono = mono; Variants[rate] = mono; }
    public string Path { get; }
    public int SourceRate { get; }
    public float[] Mono { get; }
}

internal sealed class AudioLibrary
{
    private readonly ManualLogSource _log;
    /// <summary>
    /// Indexed by (int)ReactionId and sized by ReactionIds.Count, so every enum value must lie
    /// below that count.
    /// </summary>
    private readonly List<AudioAsset>[] _clips = new List<AudioAsset>[ReactionIds.Count];
    /// <summary>
    /// The last clip accepted for each reaction; only Accepted writes it.
    /// </summary>
    private readonly AudioAsset[] _previous = new AudioAsset[ReactionIds.Count];
    private readonly System.Random _random = new();
    private readonly PcmBudget _budget = new();
    /// <summary>
    /// _rates holds pending work in request order. _requestedRates lets each rate be queued at most
    /// once, even after it is prepared. _preparedRates is what IsPrepared reports.
    /// </summary>
    private readonly Queue<int> _rates = new();
    private readonly HashSet<int> _requestedRates = new();
    private readonly HashSet<int> _preparedRates = new();

    public AudioLibrary(ManualLogSource log) { _log = log; for (var i = 0; i < _clips.Length; i++) _clips[i] = new(); }
    public bool Ready { get; private set; }

    public IEnumerator Load(string root)
    {
        foreach (ReactionId id in Enum.GetValues(typeof(ReactionId)))
        {
            var directory = Path.Combine(root, id.ToString());
            // Creates the reaction's folder when it is absent; a new folder holds no files, so
            // that reaction ends with zero clips.
            Directory.CreateDirectory(directory);
            var files = Directory.GetFiles(directory);
            // Sorting makes the clip order, and so the positions Select counts through,
            // independent of the order the filesystem returns.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                var extension = Path.GetExtension(file).ToLowerInvariant();
                AudioType type =
                    extension == ".wav" ? AudioType.WAV :
                    extension == ".ogg" ? AudioType.OGGVORBIS :
                    extension == ".mp3" ? AudioType.MPEG : AudioType.UNKNOWN;
                if (type == AudioType.UNKNOWN) continue;
                UnityWebRequest? request = null;
                try { request = UnityWebRequestMultimedia.GetAudioClip(new Uri(Path.GetFullPath(file)).AbsoluteUri, type); }
                catch (Exception ex) { _log.LogWarning($"Cannot open {file}: {ex.Message}"); continue; }
                if (request is null) continue;
                using (request)
                {
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success) _log.LogWarning($"Skipped audio {file}: {request.error}");
                    else
                    {
                        AudioClip? clip = null;
                        try
                        {
                            clip = DownloadHandlerAudioClip.GetContent(request);
                            // clip.samples counts frames per channel, so samples / frequency is
                            // the length in seconds; for example, 2,880,000 frames at 48,000 Hz is
                            // exactly 60 s, the longest accepted.
                            if (clip == null || clip.samples <= 0 || clip.channels <= 0 || clip.frequency <= 0 || clip.samples / (double)clip.frequency > 60.0)
                                throw new InvalidDataException("Invalid audio or duration exceeds 60 seconds.");
                            // encodedBytes sizes the interleaved buffer read below, and
                            // decodedBytes sizes the mono copy that is kept. For example, 10 s of
                            // 48 kHz stereo is 480,000 frames, giving 3,840,000 and 1,920,000
                            // bytes; only the mono size is charged to the budget.
                            var encodedBytes = (long)clip.samples * clip.channels * sizeof(float);
                            var decodedBytes = clip.samples * (long)sizeof(float);
                            if (encodedBytes > 128L * 1024 * 1024 || !_budget.CanFit(decodedBytes)) throw new InvalidDataException("128 MiB PCM budget exceeded.");
                            var pcm = new float[checked(clip.samples * clip.channels)];
                            if (!clip.GetData(pcm, 0)) throw new InvalidDataException("Unity could not read decoded PCM.");
                            var mono = Pcm.Downmix(pcm, clip.channels);
                            _clips[(int)id].Add(new(file, clip.frequency, mono));
                            // Reserve runs only after Add succeeds, so a failure above charges
                            // nothing. The Unity clip is destroyed in finally either way, because
                            // only the mono floats are retained.
                            _budget.Reserve(decodedBytes);
                        }
                        catch (Exception ex) { _log.LogWarning($"Skipped audio {file}: {ex.Message}"); }
                        finally { if (clip != null) UnityEngine.Object.Destroy(clip); }
                    }
                }
            }
            _log.LogInfo($"{id}: {_clips[(int)id].Count} valid audio file(s).");
        }
        // Set only after every reaction folder has been scanned; PrepareRequestedRates waits on
        // it.
        Ready = true;
        _log.LogInfo($"Audio scan completed; {_budget.UsedBytes / 1024} KiB source PCM. No audio is sent until a local event fires.");
    }

    public void RequestRate(int rate)
    {
        // Rates of zero or below are ignored, and a repeat request adds nothing to the queue.
        if (rate > 0 && _requestedRates.Add(rate)) _rates.Enqueue(rate);
    }

    public bool IsPrepared(int rate) => _preparedRates.Contains(rate);

    public IEnumerator PrepareRequestedRates()
    {
        while (true)
        {
            // Waits one frame at a time while loading is unfinished or the queue is empty. The
            // loop never ends by itself.
            if (!Ready || _rates.Count == 0) { yield return null; continue; }
            var rate = _rates.Dequeue();
            yield return PrepareRate(rate);
            // The rate is marked prepared even when some clips were skipped for budget or
            // resampling errors. Those clips simply stay ineligible at this rate in Select.
            _preparedRates.Add(rate);
            _log.LogInfo($"Reaction PCM prepared: {rate} Hz; cache={_budget.UsedBytes / 1024} KiB.");
        }
    }

    private IEnumerator PrepareRate(int rate)
    {
        if (rate <= 0) yield break;
        foreach (var clips in _clips)
            foreach (var clip in clips)
            {
                if (clip.Variants.ContainsKey(rate)) continue;
                // Estimates the output size before doing the work: the length scaled by the rate
                // ratio, with at least one sample. For example, 48,000 samples going from 48,000
                // Hz to 44,100 Hz gives 44,100 floats, or 176,400 bytes.
                var outputBytes = Math.Max(1L, (long)Math.Round(clip.Mono.Length * (double)rate / clip.SourceRate)) * sizeof(float);
                if (!_budget.CanFit(outputBytes)) { _log.LogWarning($"Cannot prepare {rate} Hz PCM (cache full): {clip.Path}"); continue; }
                // Resampling runs on the thread pool while the coroutine polls once per frame.
                // Variants and the budget are changed only after completion, back in the
                // coroutine.
                var conversion = System.Threading.Tasks.Task.Run(() => Pcm.Resample(clip.Mono, clip.SourceRate, rate));
                while (!conversion.IsCompleted) yield return null;
                if (conversion.IsFaulted || conversion.IsCanceled) { _log.LogWarning($"Cannot resample {clip.Path}: {conversion.Exception?.GetBaseException().Message}"); continue; }
                var variant = conversion.Result;
                clip.Variants.Add(rate, variant);
                // Charges the actual result length, which can differ from the estimate checked
                // above.
                _budget.Reserve(variant.Length * (long)sizeof(float));
            }
    }

    public AudioAsset? Select(ReactionId id, int rate)
    {
        // Makes two passes over the same list. The first counts eligible clips and finds the
        // position of the last accepted clip among them, or -1 when it is absent or lacks this
        // rate. The second walks to the chosen eligible position.
        var list = _clips[(int)id];
        var count = 0;
        var previous = -1;
        foreach (var clip in list)
        {
            if (!clip.Variants.ContainsKey(rate)) continue;
            if (ReferenceEquals(clip, _previous[(int)id])) previous = count;
            count++;
        }
        if (count == 0) return null;
        var selected = ClipChoice.Next(count, previous, _random);
        foreach (var clip in list)
        {
            if (!clip.Variants.ContainsKey(rate)) continue;
            // The post-decrement returns the clip when the counter reaches zero; for example,
            // selected 1 skips the first eligible clip and returns the second. An index outside
            // 0..count-1 falls through to null.
            if (selected-- == 0) return clip;
        }
        return null;
    }

    /// <summary>
    /// Kept separate from Select, so a selected clip that is never used does not become the
    /// previous one.
    /// </summary>
    public void Accepted(ReactionId id, AudioAsset asset) => _previous[(int)id] = asset;
}

/*
 * Expands the given paths into jobs, runs each file one after another on a worker thread through
 * the core Anonymizer with one shared ReplacementMap, and records each outcome on the Job objects
 * that the window watches. The map's id and file path are reserved before any file runs. The map
 * is saved and registered only when at least one job finished.
 */
using System.Collections.ObjectModel;
using GarriLia.Anonymizer.Core;

namespace GarriLia.Anonymizer;

/// <summary>The jobs of this session. Each Add is one run, whose files share one replacement map.</summary>
public sealed class AnonymizerModel
{
    public ObservableCollection<Job> Jobs { get; } = new();

    public async Task Add(IEnumerable<string> paths)
    {
        // A folder stands for the captures in it, other than earlier outputs.
        var jobs = paths.SelectMany(p => Directory.Exists(p)
                ? Directory.GetFiles(p, "*.pcap").Where(f => !f.EndsWith(".anonymized.pcap", StringComparison.OrdinalIgnoreCase))
                : [p])
            .Select(p => new Job(p)).ToList();
        foreach (var job in jobs) Jobs.Add(job);

        var customValues = Options.Load().CustomValues;
        var map = new ReplacementMap(customValues);
        var (id, mapPath) = MapStore.Shared.Reserve();
        foreach (var job in jobs)
        {
            job.State = JobState.Running;
            // For example, one.pcap becomes one.anonymized.pcap beside its input, the same name
            // the folder filter skips.
            var output = Path.ChangeExtension(job.Input, ".anonymized.pcap");
            try
            {
                var result = await Task.Run(() => Core.Anonymizer.Run(job.Input, output, map));
                // This is true whenever the Add held more than one job, even if some of them
                // failed.
                result.SharedMapping = jobs.Count > 1;
                (job.Output, job.MapId, job.Result) = (output, id, result);
                job.State = JobState.Done;
            }
            catch (Exception e)
            {
                File.Delete(output);
                job.Result = new RunResult { Note = e.Message };
                job.State = JobState.Blocked;
            }
        }

        var done = jobs.Where(j => j.State == JobState.Done).ToList();
        if (done.Count == 0) return;
        // The save must come first, because Register skips a map whose file was not saved, as
        // MapStoreTests shows.
        map.Save(mapPath);
        MapStore.Shared.Register(id, done.Select(j => j.Input), done.Select(j => j.Output!), customValues);
    }
}

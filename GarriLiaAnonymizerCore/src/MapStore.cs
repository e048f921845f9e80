/*
 * Keeps saved replacement maps in a per-user folder, with an index of them, through one shared
 * instance. A caller reserves an id and path, writes the map file there, then registers it, and
 * only then does the entry join the index. Each change rewrites the index and raises Changed.
 */
using System.Text.Json;

namespace GarriLia.Anonymizer.Core
{
    // Remembered maps. Each run's replacement map is saved as one file; `index.json`
    // records the list entries (timestamps, filenames, outputs and the custom values
    // needed to reload the map).
    public sealed class MapStore
    {
        public static MapStore Shared { get; } = new MapStore();

        public event System.Action? Changed;

        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        public string Folder { get; } = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "GarriLia Anonymizer", "Maps");

        private string IndexPath => System.IO.Path.Combine(Folder, "index.json");
        public List<StoredMap> Maps { get; private set; } = new();

        private MapStore()
        {
            System.IO.Directory.CreateDirectory(Folder);
            try
            {
                var loaded = JsonSerializer.Deserialize<List<StoredMap>>(System.IO.File.ReadAllText(IndexPath)) ?? new();
                // Entries whose map file no longer exists are dropped, and a missing or unreadable
                // index leaves the list empty.
                Maps = loaded.Where(m => System.IO.File.Exists(PathFor(m.Id))).ToList();
            }
            catch { Maps = new(); }
        }

        public string PathFor(Guid id) => System.IO.Path.Combine(Folder, $"{id}.map.json");

        public (Guid Id, string Path) Reserve()
        {
            var id = Guid.NewGuid();
            return (id, PathFor(id));
        }

        public void Register(Guid id, IEnumerable<string> files, IEnumerable<string> outputs,
                             IEnumerable<string> customValues)
        {
            // The map file must already exist at the reserved path, and an id already listed is
            // ignored.
            if (!System.IO.File.Exists(PathFor(id)) || Maps.Any(m => m.Id == id)) return;
            // Newest entries go first, and only the file names of the inputs are kept.
            Maps.Insert(0, new StoredMap(id, DateTime.Now, files.Select(System.IO.Path.GetFileName).OfType<string>().ToList(),
                                         outputs.ToList(), customValues.ToList()));
            Save();
        }

        public StoredMap? Find(Guid id) => Maps.FirstOrDefault(m => m.Id == id);

        /// <summary>
        /// The entry's stored custom values are passed back because the map needs them to reload.
        /// </summary>
        public ReplacementMap? Load(StoredMap m) => ReplacementMap.Load(PathFor(m.Id), m.CustomValues);

        public void DeleteAll()
        {
            // Failures to delete are ignored, so the list is cleared even if some files stay on
            // disk.
            foreach (var m in Maps) { try { System.IO.File.Delete(PathFor(m.Id)); } catch { } }
            Maps = new();
            Save();
        }

        private void Save()
        {
            try { System.IO.File.WriteAllText(IndexPath, JsonSerializer.Serialize(Maps, Json)); } catch { }
            // Changed fires even when writing the index failed.
            Changed?.Invoke();
        }
    }

    public sealed record StoredMap(Guid Id, DateTime Created, List<string> Files, List<string> Outputs, List<string> CustomValues);
}

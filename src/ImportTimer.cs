/*
 * Times an import as a run of named stages on one stopwatch, and ties each stage to the building
 * that was current when it started. StartStage closes the running stage and opens the next one,
 * and Stop closes the last. BuildingScope sets CurrentBuilding for a using block. When that block
 * is disposed, it records the building's total and restores the outer building, so scopes can
 * nest. AddDuration sums repeated operations, and FlushAccumulated turns those sums into entries
 * under the current building. GetMainStages, GetBuildingDetails and GetReport all read the same
 * ordered entry list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Finch
{
    public class ImportTimer
    {
        /// <summary>
        /// The single clock for the whole import. It starts on the first StartStage and is never
        /// reset, so every entry and building total is measured against it.
        /// </summary>
        private readonly Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Entries in recording order. A null BuildingName marks a top-level stage, and the report
        /// and the two getters split on that.
        /// </summary>
        private readonly List<TimerEntry> _entries = new List<TimerEntry>();
        private string _currentStage;
        /// <summary>
        /// The building is captured when the stage starts, so a stage that closes after its scope
        /// is disposed still belongs to the building it ran in.
        /// </summary>
        private string _currentStageBuilding;
        /// <summary>
        /// The stopwatch reading at the start of the running stage. Stage deltas and CurrentStageMs
        /// subtract from it.
        /// </summary>
        private long _lastElapsed;
        /// <summary>
        /// Maps a name to its summed milliseconds and call count. These stay pending until
        /// FlushAccumulated turns them into entries.
        /// </summary>
        private readonly Dictionary<string, (long ms, int count)> _accumulated = new Dictionary<string, (long, int)>();

        public string VariantInfo { get; set; }
        public string LogFilePath { get; private set; }
        public long ElapsedMs => _stopwatch.ElapsedMilliseconds;
        public string CurrentBuilding { get; set; }

        /// <summary>
        /// The guard stores the outer CurrentBuilding before it is overwritten, and disposal puts
        /// it back. Nested scopes must therefore be disposed in reverse order of creation, as
        /// nested using blocks do.
        /// </summary>
        public IDisposable BuildingScope(string buildingName)
        {
            var guard = new BuildingScopeGuard(this, buildingName, CurrentBuilding);
            CurrentBuilding = buildingName;
            return guard;
        }

        public IReadOnlyList<(string name, long ms)> GetMainStages()
        {
            var result = new List<(string, long)>();
            foreach (var e in _entries)
            {
                if (e.BuildingName == null)
                    result.Add((e.Name, e.ElapsedMs));
            }
            return result;
        }

        /// <summary>
        /// A building is placed in order at its first entry, whether that entry is a total or an
        /// operation. A building with operations but no total reports 0. A building with a total
        /// but no operations gets an empty step list.
        /// </summary>
        public IReadOnlyList<(string name, long ms, IReadOnlyList<(string name, long ms)> steps)> GetBuildingDetails()
        {
            var totals = new Dictionary<string, long>();
            var order = new List<string>();
            var seenBuildings = new HashSet<string>();
            var ops = new Dictionary<string, List<(string op, long ms)>>();

            foreach (var e in _entries)
            {
                if (e.BuildingName == null) continue;

                if (e.IsBuildingTotal)
                {
                    // If a building is totalled twice, the later total replaces the earlier one.
                    totals[e.BuildingName] = e.ElapsedMs;
                    if (seenBuildings.Add(e.BuildingName)) order.Add(e.BuildingName);
                    continue;
                }

                // Per-building operations only — drop within/post-scope stages,
                // progress-bar ticks, builder-ready callbacks, and overall-elapsed markers.
                if (!BuildOperations.Contains(e.Name)) continue;

                if (!ops.TryGetValue(e.BuildingName, out var list))
                {
                    list = new List<(string, long)>();
                    ops[e.BuildingName] = list;
                }
                list.Add((e.Name, e.ElapsedMs));

                if (seenBuildings.Add(e.BuildingName)) order.Add(e.BuildingName);
            }

            var result = new List<(string, long, IReadOnlyList<(string, long)>)>();
            foreach (var name in order)
            {
                totals.TryGetValue(name, out var total);
                if (!ops.TryGetValue(name, out var list)) list = new List<(string, long)>();
                result.Add((name, total, list));
            }
            return result;
        }

        // Operations recorded inside a per-building scope that we surface in the
        // building's fold-out. Other names (Reference, Position, Height, etc.)
        // belong to within/post scopes and are summed into separate buckets, so
        // they're not duplicated here.
        private static readonly HashSet<string> BuildOperations = new HashSet<string>
        {
            "CreateLevels", "CreateFloors", "CreateWalls",
            "CreateViews", "CreateUnits", "CreateRooms", "CreateAreas"
        };

        /// <summary>
        /// The time since the last StartStage. It keeps growing after a stage is recorded until the
        /// next StartStage.
        /// </summary>
        public long CurrentStageMs => _stopwatch.ElapsedMilliseconds - _lastElapsed;
        /// <summary>
        /// Returns whatever entry was added last, which may be a building total or a flushed sum
        /// rather than a stage. Returns 0 when nothing is recorded.
        /// </summary>
        public long LastStageMs => _entries.Count > 0 ? _entries[_entries.Count - 1].ElapsedMs : 0;

        /// <summary>
        /// For example, StartStage("A") at 0 ms and then StartStage("B") at 300 ms records A as 300
        /// ms and opens B.
        /// </summary>
        public void StartStage(string name)
        {
            if (_currentStage != null)
                RecordCurrentStage();

            _currentStage = name;
            _currentStageBuilding = CurrentBuilding;
            // After Stop, the next StartStage resumes the stopwatch without resetting it, so the
            // stopped gap is left out of later deltas and the total.
            if (!_stopwatch.IsRunning)
                _stopwatch.Start();
            _lastElapsed = _stopwatch.ElapsedMilliseconds;
        }

        public void Stop()
        {
            if (_currentStage != null)
                RecordCurrentStage();
            _stopwatch.Stop();
        }

        /// <summary>
        /// For example, AddDuration("X", 20) followed by AddDuration("X", 30) leaves X at (50, 2).
        /// </summary>
        public void AddDuration(string name, long ms)
        {
            if (_accumulated.TryGetValue(name, out var entry))
                _accumulated[name] = (entry.ms + ms, entry.count + 1);
            else
                _accumulated[name] = (ms, 1);
        }

        /// <summary>
        /// The building is read at flush time, not at AddDuration time. A sum of 50 ms over two
        /// calls becomes an entry named "X (2x)", and the suffix is part of the name that
        /// GetBuildingDetails matches against.
        /// </summary>
        public void FlushAccumulated()
        {
            var building = CurrentBuilding;
            foreach (var kvp in _accumulated)
            {
                var countSuffix = kvp.Value.count > 1 ? $" ({kvp.Value.count}x)" : "";
                _entries.Add(new TimerEntry
                {
                    Name = $"{kvp.Key}{countSuffix}",
                    BuildingName = building,
                    ElapsedMs = kvp.Value.ms
                });
            }
            _accumulated.Clear();
        }

        /// <summary>
        /// The entry is named after the building itself. IsBuildingTotal is what tells the report
        /// and GetBuildingDetails to treat it as a total.
        /// </summary>
        public void AddBuildingTotal(string buildingName, long ms)
        {
            _entries.Add(new TimerEntry
            {
                Name = buildingName,
                BuildingName = buildingName,
                ElapsedMs = ms,
                IsBuildingTotal = true
            });
        }

        private void RecordCurrentStage()
        {
            // Clearing the stage afterwards keeps a following Stop or StartStage from recording
            // the same stage twice.
            var delta = _stopwatch.ElapsedMilliseconds - _lastElapsed;
            _entries.Add(new TimerEntry
            {
                Name = _currentStage,
                BuildingName = _currentStageBuilding,
                ElapsedMs = delta
            });
            _currentStage = null;
            _currentStageBuilding = null;
        }

        /// <summary>
        /// For example, 999 gives "999ms", 1500 gives "1.5s", and 125000 gives "2m 5s", because
        /// seconds are truncated in the minute form.
        /// </summary>
        public static string FormatDuration(long ms)
        {
            if (ms < 1000)
                return $"{ms}ms";
            if (ms < 60_000)
                return $"{ms / 1000.0:F1}s";
            var minutes = ms / 60_000;
            var seconds = (ms % 60_000) / 1000;
            return $"{minutes}m {seconds}s";
        }

        /// <summary>
        /// Building lines are indented and have no percentage. Top-level stages show their share of
        /// the stopwatch total, so 300 ms of 1200 ms reads 25.0%.
        /// </summary>
        public string GetReport()
        {
            var total = _stopwatch.ElapsedMilliseconds;
            var sb = new StringBuilder();
            sb.AppendLine($"=== Finch Import Performance Report ===");
            sb.AppendLine($"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            if (!string.IsNullOrEmpty(VariantInfo))
                sb.AppendLine($"Variant: {VariantInfo}");
            sb.AppendLine();

            foreach (var entry in _entries)
            {
                var isBuilding = entry.BuildingName != null;
                if (isBuilding)
                {
                    var label = entry.IsBuildingTotal
                        ? entry.Name
                        : $"{entry.BuildingName} > {entry.Name}";
                    sb.AppendLine($"  {label,-40} {entry.ElapsedMs,8:N0}ms");
                }
                else
                {
                    // A zero total shows 0% instead of dividing by zero.
                    var percent = total > 0 ? (double)entry.ElapsedMs / total * 100 : 0;
                    sb.AppendLine($"{entry.Name,-42} {entry.ElapsedMs,8:N0}ms   ({percent,5:F1}%)");
                }
            }

            sb.AppendLine(new string('-', 50));
            sb.AppendLine($"{"TOTAL",-42} {total,8:N0}ms");

            return sb.ToString();
        }

        public void WriteToFile()
        {
            try
            {
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The timestamp has one-second resolution, so two writes within the same second
                // target the same file, and WriteAllText overwrites it.
                var filePath = Path.Combine(Path.GetTempPath(), $"FinchImportTiming_{timestamp}.log");
                File.WriteAllText(filePath, GetReport());
                // LogFilePath is set only after a successful write. On failure it keeps its
                // earlier value.
                LogFilePath = filePath;
            }
            catch
            {
                // Don't let log writing failures affect the import
            }
        }

        private class TimerEntry
        {
            public string Name { get; set; }
            public string BuildingName { get; set; }
            public long ElapsedMs { get; set; }
            public bool IsBuildingTotal { get; set; }
        }

        private class BuildingScopeGuard : IDisposable
        {
            private readonly ImportTimer _timer;
            private readonly string _buildingName;
            private readonly string _previous;
            private readonly long _startMs;

            public BuildingScopeGuard(ImportTimer timer, string buildingName, string previous)
            {
                _timer = timer;
                _buildingName = buildingName;
                _previous = previous;
                // Read when the scope opens. Before the first StartStage the stopwatch is not
                // running, so this reads 0 ms.
                _startMs = timer.ElapsedMs;
            }

            public void Dispose()
            {
                // The total covers all stopwatch time between the scope opening and closing,
                // across every stage inside it.
                _timer.AddBuildingTotal(_buildingName, _timer.ElapsedMs - _startMs);
                _timer.CurrentBuilding = _previous;
            }
        }
    }
}

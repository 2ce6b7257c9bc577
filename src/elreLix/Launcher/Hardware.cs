/*
 * Builds a snapshot of the machine from the registry's display class subkeys, the runtime's memory
 * info and the processor count, for the preset recommendation and a one-line description. Detect
 * collects every adapter with its reported memory. Best picks one by putting dedicated cards
 * first, and Describe formats that choice with whole-gigabyte figures. Integrated is a
 * case-insensitive name test against a fixed list of onboard graphics names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace elreLix.Launcher
{
    /// <summary>
    /// One graphics adapter. The memory is the size the driver reports: VRAM on a
    /// dedicated card, and 0 when nothing is listed.
    /// </summary>
    internal sealed record GraphicsAdapter(string Name, long MemoryBytes)
    {
        /// <summary>Onboard graphics share the PC's memory instead of a dedicated card.</summary>
        private static readonly string[] SharedMemoryNames =
        [
            "Intel(R) HD", "Intel(R) UHD", "Intel(R) Iris", "Intel(R) Graphics",
            "Radeon(TM) Graphics", "Radeon(TM) Vega", "Radeon Vega", "Microsoft Basic",
        ];

        /// <summary>
        /// Worked: a name containing "Intel(R) UHD" in any case counts as integrated. A name
        /// matching none of the listed parts counts as dedicated, even with 0 memory.
        /// </summary>
        public bool Integrated => SharedMemoryNames.Any(part => Name.Contains(part, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The machine's processing power: every video adapter Windows reports under the
    /// display class, the installed memory, and the logical processor count.
    /// </summary>
    internal sealed record Hardware(IReadOnlyList<GraphicsAdapter> Adapters, long MemoryBytes, int Cores)
    {
        private const long GiB = 1_073_741_824L;

        /// <summary>The best adapter: dedicated cards first, then the most memory.</summary>
        public GraphicsAdapter? Best => Adapters.OrderBy(adapter => adapter.Integrated)
            .ThenByDescending(adapter => adapter.MemoryBytes).FirstOrDefault();

        public string Describe()
        {
            var best = Best;
            // Worked: a best adapter with 4,294,967,296 bytes gives "Name (4 GB)", one with 0
            // bytes gives only its name, and no adapters gives "unknown graphics".
            string card = best is null ? "unknown graphics"
                : best.MemoryBytes > 0 ? $"{best.Name} ({Gb(best.MemoryBytes)} GB)" : best.Name;

            return $"{card}, {Gb(MemoryBytes)} GB RAM, {Cores} cores";
        }

        /// <summary>
        /// Rounds half away from zero, so 3.5 GiB shows as 4.
        /// </summary>
        private static string Gb(long bytes) =>
            Math.Round(bytes / (double)GiB, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// VRAM from the class subkeys (0000, 0001, ...): the qword size is preferred
        /// over the 32-bit one.
        /// </summary>
        public static Hardware Detect()
        {
            var adapters = new List<GraphicsAdapter>();

            try
            {
                using var display = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");

                foreach (string name in display?.GetSubKeyNames() ?? [])
                {
                    if (name.Length != 4 || !name.All(char.IsDigit))
                        continue;

                    using var adapter = display!.OpenSubKey(name);

                    if (adapter?.GetValue("DriverDesc") is not string device || device.Length == 0)
                        continue;

                    // The qword value is tried first and then the 32-bit one; an adapter with
                    // neither is kept with 0.
                    adapters.Add(new(device, Memory(adapter.GetValue("HardwareInformation.qwMemorySize"))
                        ?? Memory(adapter.GetValue("HardwareInformation.MemorySize")) ?? 0));
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException
                                       or UnauthorizedAccessException or IOException)
            {
            }

            // Adapters read before a swallowed registry error are kept. Memory is the total the GC
            // reports as available.
            return new(adapters, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, Environment.ProcessorCount);
        }

        /// <summary>
        /// A DWORD arrives as an int and is read as unsigned, so -1 becomes 4,294,967,295. Binary
        /// values use their first 8 bytes, or else 4 bytes read as unsigned. Anything else gives
        /// null, so the next source is tried.
        /// </summary>
        private static long? Memory(object? value) => value switch
        {
            long bytes => bytes,
            int bytes => (uint)bytes,
            byte[] raw when raw.Length >= 8 => BitConverter.ToInt64(raw, 0),
            byte[] raw when raw.Length >= 4 => BitConverter.ToUInt32(raw, 0),
            _ => null,
        };
    }
}

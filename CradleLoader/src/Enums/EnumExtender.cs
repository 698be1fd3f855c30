using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CradleLoader.Enums
{
    /// <summary>
    /// Hands out new numeric values for one enum and remembers what was given to what.
    ///
    /// XX.FEnum names each value the first time it is shown and never again, which makes a
    /// second value with an existing number impossible to tell apart from the first one.
    /// Here the numbers are the identity: two extensions asking the same key get the same
    /// value, and two keys cannot collide.
    /// </summary>
    public sealed class EnumExtender<TEnum> where TEnum : struct, Enum
    {
        private readonly List<EnumExtension<TEnum>> extensions = new List<EnumExtension<TEnum>>();
        private readonly Dictionary<string, EnumExtension<TEnum>> byKey = new Dictionary<string, EnumExtension<TEnum>>(StringComparer.Ordinal);
        private readonly Dictionary<string, EnumExtension<TEnum>> byName = new Dictionary<string, EnumExtension<TEnum>>(StringComparer.Ordinal);
        private readonly Dictionary<long, EnumExtension<TEnum>> byNumber = new Dictionary<long, EnumExtension<TEnum>>();

        private readonly Dictionary<string, long> persisted = new Dictionary<string, long>(StringComparer.Ordinal);
        private long nextPersisted;
        private int capacity;

        private readonly long minValue;
        private readonly long maxValue;
        private readonly long maxDefined;
        private readonly string persistPath;
        private readonly string brokenReason;

        internal EnumExtender(EnumAllocation allocation, string stateDirectory)
        {
            Allocation = allocation;

            var range = RangeOf(Enum.GetUnderlyingType(typeof(TEnum)));
            minValue = range.min;
            maxValue = range.max;

            maxDefined = long.MinValue;
            foreach (var value in (TEnum[])Enum.GetValues(typeof(TEnum)))
                maxDefined = Math.Max(maxDefined, ToNumber(value));

            capacity = (int)Math.Max(0, Math.Min(int.MaxValue, maxDefined + 1));

            if (allocation.Persist)
            {
                nextPersisted = allocation.Start ?? maxDefined + 1;
                persistPath = Path.Combine(stateDirectory, "enums", typeof(TEnum).FullName + ".txt");
                try
                {
                    Load();
                }
                catch (Exception exception)
                {
                    // Without a readable map this session has nothing to hand out:
                    // renumbering would brand present saves with the wrong values.
                    brokenReason = "the persisted map " + persistPath + " could not be read: " + exception.Message;
                    Plugin.Logger.LogError("[CradleLoader.Enums] " + typeof(TEnum).FullName + ": " + brokenReason
                        + ". No values will be allocated this session.");
                }
            }
        }

        internal EnumAllocation Allocation { get; }

        public bool IsAvailable => brokenReason == null;

        public IReadOnlyList<EnumExtension<TEnum>> Extensions => extensions;

        public int Capacity => capacity;

        /// <summary>
        /// Registers a value for <param name="key"/>.
        /// </summary>
        /// <param name="key">Who the value is for. Asking again with the same key gives back the same value.</param>
        /// <param name="owner">An object carried by the extension, found later with <see cref="OwnerOf{TOwner}"/>.</param>
        /// <param name="name">The name shown where the enum is. Defaults to <param name="key"/>.</param>
        public EnumExtension<TEnum> Add(string key, object owner = null, string name = null)
        {
            ValidateKey(key);

            if (byKey.TryGetValue(key, out var existing)) return existing;

            if (brokenReason != null)
                throw new InvalidOperationException("Cannot extend " + typeof(TEnum).FullName + ": " + brokenReason + ".");

            string shown = name ?? key;
            ValidateName(shown);

            long number = AllocateNumber(key);
            var value = FromNumber(number);

            var extension = new EnumExtension<TEnum>(key, shown, value, number, owner);
            extensions.Add(extension);
            byKey[key] = extension;
            byName[shown] = extension;
            byNumber[number] = extension;
            capacity = (int)Math.Min(int.MaxValue, Math.Max(capacity, number + 1));

            BindNames(extension);

            if (Allocation.Persist && !persisted.ContainsKey(key))
            {
                persisted[key] = number;
                nextPersisted = Math.Max(nextPersisted, number + 1);
                Save();
            }

            return extension;
        }

        public bool TryGet(string key, out EnumExtension<TEnum> extension)
        {
            extension = null;
            return key != null && byKey.TryGetValue(key, out extension);
        }

        public bool TryGet(TEnum value, out EnumExtension<TEnum> extension)
        {
            return byNumber.TryGetValue(ToNumber(value), out extension);
        }

        public TOwner OwnerOf<TOwner>(TEnum value) where TOwner : class
        {
            return TryGet(value, out var extension) ? extension.Owner as TOwner : null;
        }

        /// <summary>
        /// Grows <param name="array"/> so it can be indexed by any value handed out so far.
        /// The capacity grows as values are added, so call it again after adding more.
        /// </summary>
        public void EnsureCapacity<T>(ref T[] array)
        {
            int needed = Capacity;
            if (array == null)
            {
                array = new T[needed];
            }
            else if (array.Length < needed)
            {
                Array.Resize(ref array, needed);
            }
        }

        private long AllocateNumber(string key)
        {
            if (Allocation.Persist) return AllocatePersisted(key);

            for (long number = maxDefined + 1; number <= maxValue; number++)
                if (!IsTaken(number)) return number;

            throw new InvalidOperationException("No free value left in " + typeof(TEnum).FullName + ".");
        }

        private long AllocatePersisted(string key)
        {
            if (persisted.TryGetValue(key, out long number))
            {
                if (IsTaken(number))
                    throw new InvalidOperationException(
                        "The value " + number + " recorded for '" + key + "' in " + typeof(TEnum).FullName
                        + " is already taken by something else this session; "
                        + "it is not renumbered, because saves refer to it.");
                return number;
            }

            long max = Math.Min(Allocation.Max ?? maxValue, maxValue);
            for (long candidate = nextPersisted; candidate <= max; candidate++)
                if (!IsTaken(candidate)) return candidate;

            throw new InvalidOperationException("No free value left in " + typeof(TEnum).FullName + " (" + Allocation + ").");
        }

        private bool IsTaken(long number)
        {
            if (byNumber.ContainsKey(number) || Enum.IsDefined(typeof(TEnum), FromNumber(number))) return true;
            try
            {
                return Allocation.IsTaken?.Invoke(number) ?? false;
            }
            catch (Exception exception)
            {
                // A check that throws must not let the number through: a save refers to the
                // number, so an occupied one handed out because something failed to say so
                // changes what that save means, with no error to explain it.
                Plugin.Logger.LogWarning("[CradleLoader.Enums] " + typeof(TEnum).FullName
                    + ": the occupancy check for " + number + " threw: " + exception.Message);
                return true;
            }
        }

        private static void BindNames(EnumExtension<TEnum> extension)
        {
            try
            {
                // The game names a value only once it is rendered: without this a second
                // value with a number already named is indistinguishable from the first one.
                XX.FEnum<TEnum>.PreDefineToStr(extension.Value, extension.Name);

                // Its lookup table is built on first use. Creating it here just fills it in
                // with what is about to be added.
                if (XX.FEnum<TEnum>.Ostr == null) XX.FEnum<TEnum>.Init();
                ((Dictionary<string, TEnum>)XX.FEnum<TEnum>.Ostr)[extension.Name] = extension.Value;
            }
            catch (Exception exception)
            {
                CLAPI.Errors.Report(exception, "binding the name '" + extension.Name + "' of " + extension
                    + " to the game's name lookup");
            }
        }

        private void ValidateName(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("The name cannot be empty.", nameof(name));
            if (long.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                throw new ArgumentException("The name '" + name + "' of " + typeof(TEnum).FullName + " cannot be numeric.", nameof(name));
            if (Enum.IsDefined(typeof(TEnum), name))
                throw new ArgumentException("'" + name + "' is already a member of " + typeof(TEnum).FullName + ".", nameof(name));
            if (byName.ContainsKey(name))
                throw new ArgumentException("The name '" + name + "' is already used by another extension of " + typeof(TEnum).FullName + ".", nameof(name));
        }

        private static void ValidateKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.IndexOf('=') >= 0 || key.IndexOf('\n') >= 0 || key.IndexOf('\r') >= 0)
                throw new ArgumentException("Invalid extension key '" + key + "': it must be non-empty and contain no '=' or line breaks.", nameof(key));
        }

        private void Load()
        {
            if (!File.Exists(persistPath)) return;

            foreach (string raw in File.ReadAllLines(persistPath, Encoding.UTF8))
            {
                string line = raw.Trim();

                int split = raw.LastIndexOf('=');
                if (split <= 0 || !long.TryParse(raw.Substring(split + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    Plugin.Logger.LogWarning("[CradleLoader.Enums] Skipping a malformed line in " + persistPath + ": " + line);
                    continue;
                }

                string key = raw.Substring(0, split);
                if (persisted.ContainsKey(key))
                {
                    Plugin.Logger.LogWarning("[CradleLoader.Enums] '" + key + "' appears twice in " + persistPath + "; keeping the first.");
                    continue;
                }

                persisted[key] = number;
                nextPersisted = Math.Max(nextPersisted, number + 1);
            }
        }

        private void Save()
        {
            try
            {
                var lines = new List<KeyValuePair<string, long>>(persisted);
                lines.Sort((left, right) => left.Value.CompareTo(right.Value));

                var text = new StringBuilder();
                text.Append("# CradleLoader: extension key -> numeric value of ").Append(typeof(TEnum).FullName).Append(".\r\n");
                text.Append("# Save files store the numbers, so this map is append-only: a key keeps its number forever,\r\n");
                text.Append("# new keys only get numbers above every number listed here. Do not edit.\r\n");
                foreach (var line in lines)
                    text.Append(line.Key).Append('=').Append(line.Value.ToString(CultureInfo.InvariantCulture)).Append("\r\n");

                Directory.CreateDirectory(Path.GetDirectoryName(persistPath));
                string temp = persistPath + ".tmp";
                File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
                if (File.Exists(persistPath)) File.Replace(temp, persistPath, null);
                else File.Move(temp, persistPath);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError("[CradleLoader.Enums] Failed to persist " + persistPath + ": " + exception.Message);
            }
        }

        private static long ToNumber(TEnum value)
        {
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        private static TEnum FromNumber(long number)
        {
            return (TEnum)Enum.ToObject(typeof(TEnum), number);
        }

        private static (long min, long max) RangeOf(Type underlying)
        {
            switch (Type.GetTypeCode(underlying))
            {
                case TypeCode.Byte: return (byte.MinValue, byte.MaxValue);
                case TypeCode.SByte: return (sbyte.MinValue, sbyte.MaxValue);
                case TypeCode.Int16: return (short.MinValue, short.MaxValue);
                case TypeCode.UInt16: return (ushort.MinValue, ushort.MaxValue);
                case TypeCode.Int32: return (int.MinValue, int.MaxValue);
                case TypeCode.UInt32: return (uint.MinValue, uint.MaxValue);
                default: return (long.MinValue, long.MaxValue - 1);
            }
        }
    }
}

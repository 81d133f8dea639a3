/*
 * Creates or deletes registry keys and values under HKEY_LOCAL_MACHINE. It can create or delete
 * one subkey, write and read a joined string list and a DWORD under a key named by the caller, and
 * set fixed DWORDs while saving an earlier value. It also restores or deletes based on that saved
 * value, moves one multi-string entry to the front, and deletes matching entries with one
 * reference each in both registry views. Every key path and value name is looked up by number
 * through GetResourceString. Each public method opens its own keys and disposes them in finally
 * blocks, and the only shared state is RegistryLock. The thin helpers at the bottom cast their
 * object arguments, so a wrong type throws InvalidCastException.
 */
namespace RegistryTools {
    internal static class RegistryHelper {
        /// <summary>
        /// Used only by ApplyRegistryEntry, so it serializes that method's check-then-delete or
        /// create against itself within this process and not against other callers of the registry.
        /// </summary>
        private static readonly object RegistryLock;
        /// <summary>
        /// Returns without doing anything on systems older than Vista, but throws when the parent
        /// key cannot be opened. Removing an absent subkey and creating an existing one both
        /// succeed, so repeated calls with the same flag are harmless.
        /// </summary>
        public static void ApplyRegistryEntry(bool remove) {
            Microsoft.Win32.RegistryKey parentKey;
            if (!IsVistaOrGreater())
                return;
            parentKey = (Microsoft.Win32.RegistryKey)OpenSubKeyWritable(Microsoft.Win32.Registry.LocalMachine, GetResourceString(12282), true);
            try {
                if (parentKey == null)
                    throw new System.Exception(GetResourceString(12366));
                lock (RegistryLock) {
                    if (remove) {
                        // The existence check is needed because RegistryKey.DeleteSubKey(string)
                        // throws ArgumentException when the subkey is missing. It also throws if
                        // the subkey has children of its own.
                        if (System.Linq.Enumerable.Contains<string>((string[])GetSubKeyNames(parentKey), GetResourceString(12464)))
                            DeleteSubKey(parentKey, GetResourceString(12464));
                    } else
                        using ((System.IDisposable)CreateKey(parentKey, GetResourceString(12464))) {
                        }
                }
            } finally {
                if (parentKey != null)
                    DisposeObject(parentKey);
            }
        }
        /// <summary>
        /// The values argument is cast to ICollection&lt;string&gt; and then to string[] inside
        /// JoinStrings, so it must be a string array. The result is stored as REG_SZ, so
        /// ReadStringList reads it back as a string.
        /// </summary>
        public static void WriteStringListValue(object name, object values) {
            Microsoft.Win32.RegistryKey key = (Microsoft.Win32.RegistryKey)CreateKey(Microsoft.Win32.Registry.LocalMachine, ConcatStrings(GetResourceString(12506), name));
            try {
                // Whenever the extension check returns true, an empty string is written instead of
                // the joined values, and ReadStringList turns that into an empty array.
                string text = (string)(!CollectionExtensions.NullCheckExtensions.ContainsNullOrEmpty<string>((System.Collections.Generic.ICollection<string>)values) ? JoinStrings(GetResourceString(4976), values) : "");
                SetValueWithKind(key, GetResourceString(12634), text, Microsoft.Win32.RegistryValueKind.String);
            } finally {
                if (key != null)
                    DisposeObject(key);
            }
        }
        /// <summary>
        /// Returns an empty array when the key is missing, the value is missing, or the text is
        /// only whitespace. A stored value that is not a string makes the cast throw.
        /// </summary>
        public static string[] ReadStringList(object name) {
            Microsoft.Win32.RegistryKey key;
            string text;
            key = (Microsoft.Win32.RegistryKey)OpenSubKey(Microsoft.Win32.Registry.LocalMachine, ConcatStrings(GetResourceString(12506), name));
            try {
                text = (string)(key != null ? GetValueOrDefault(key, GetResourceString(12634), "") : null);
            } finally {
                if (key != null)
                    DisposeObject(key);
            }
            if (!IsBlank(text))
                return (string[])SplitString(text, new char[]{' ', ','});
            return new string[0];
        }
        /// <summary>
        /// Uses the same key path prefix as the string list methods and creates the key if it is
        /// missing, then stores the value as REG_DWORD.
        /// </summary>
        public static void WriteDwordValue(object name, int value) {
            Microsoft.Win32.RegistryKey key = (Microsoft.Win32.RegistryKey)CreateKey(Microsoft.Win32.Registry.LocalMachine, ConcatStrings(GetResourceString(12506), name));
            try {
                SetValueWithKind(key, GetResourceString(12658), value, Microsoft.Win32.RegistryValueKind.DWord);
            } finally {
                if (key != null)
                    DisposeObject(key);
            }
        }
        /// <summary>
        /// Writes two fixed DWORDs, then saves the current value of one setting into a backup value
        /// before overwriting it with the argument.
        /// </summary>
        public static void WriteConfigurationValues(int value) {
            object previous;
            Microsoft.Win32.RegistryKey key = (Microsoft.Win32.RegistryKey)CreateKey(Microsoft.Win32.Registry.LocalMachine, GetResourceString(12668));
            try {
                SetValueWithKind(key, GetResourceString(12800), 2048, Microsoft.Win32.RegistryValueKind.DWord);
                SetValueWithKind(key, GetResourceString(12828), 33, Microsoft.Win32.RegistryValueKind.DWord);
                // The backup is written only once. If the setting holds 5, the first call stores 5
                // as the backup, and later calls leave that 5 in place even though the setting now
                // holds the argument. If the setting was absent, the backup becomes 0.
                previous = GetRegistryValue(key, GetResourceString(12862));
                if (previous == null)
                    SetDefaultValue(key, GetResourceString(12888), 0);
                else if (GetRegistryValue(key, GetResourceString(12888)) == null)
                    SetValueWithKind(key, GetResourceString(12888), previous, Microsoft.Win32.RegistryValueKind.DWord);
                SetValueWithKind(key, GetResourceString(12862), value, Microsoft.Win32.RegistryValueKind.DWord);
            } finally {
                if (key != null)
                    DisposeObject(key);
            }
        }
        /// <summary>
        /// Returns silently when either key is missing. A nonzero backup is written back to the
        /// parent key's setting; a backup of 0, or none at all, leads to deleting a subkey tree
        /// instead.
        /// </summary>
        public static void UpdateOrRemoveKey() {
            Microsoft.Win32.RegistryKey childKey;
            Microsoft.Win32.RegistryKey parentKey = (Microsoft.Win32.RegistryKey)OpenSubKeyWritable(Microsoft.Win32.Registry.LocalMachine, GetResourceString(12930), true);
            try {
                if (parentKey == null)
                    return;
                childKey = (Microsoft.Win32.RegistryKey)OpenSubKeyWritable(parentKey, GetResourceString(13038), true);
                try {
                    if (childKey == null)
                        return;
                    // A missing backup falls back to 0. Convert.ToInt32 accepts a stored DWORD,
                    // but a non-numeric string here would throw FormatException.
                    int saved = ToInt(GetValueOrFallback(childKey, GetResourceString(12888), 0));
                    if (saved != 0)
                        SetValueWithKind(parentKey, GetResourceString(12862), saved, Microsoft.Win32.RegistryValueKind.DWord);
                    else
                        DeleteSubKeyTree(parentKey, GetResourceString(13064), false);
                } finally {
                    if (childKey != null)
                        DisposeObject(childKey);
                }
            } finally {
                if (parentKey != null)
                    DisposeObject(parentKey);
            }
        }
        public static void MoveEntryToFront() {
            // CreateSubKey creates the key if needed, so the key itself is never missing here,
            // only its value. A stored value that is not a multi-string fails the cast to
            // string[].
            Microsoft.Win32.RegistryKey key = (Microsoft.Win32.RegistryKey)CreateKey(Microsoft.Win32.Registry.LocalMachine, GetResourceString(13086));
            try {
                string[] entries = (string[])GetValueOrFallback(key, GetResourceString(13184), null);
                // Returns when the first entry already matches, so a second call makes no write;
                // a missing or empty value has nothing to move.
                if (entries == null || entries.Length == 0 || StringContains(entries[0], GetResourceString(13196)))
                    return;
                System.Collections.Generic.List<string> list = System.Linq.Enumerable.ToList<string>((System.Collections.Generic.IEnumerable<string>)entries);
                // Only the first matching entry moves, and the others keep their order:
                // ["a","bX","cX"] with match "X" becomes ["bX","a","cX"]. The comparison is
                // ordinal and case-sensitive.
                int index = list.FindIndex(s => StringContains(s, GetResourceString(13196)));
                if (index < 0)
                    return;
                string entry = list[index];
                RemoveListItemAt(list, index);
                list.Insert(0, entry);
                entries = (string[])ListToArray(list);
                // Written back as REG_MULTI_SZ, the same kind that reading it as string[] expects.
                SetValueWithKind(key, GetResourceString(13184), entries, Microsoft.Win32.RegistryValueKind.MultiString);
            } finally {
                if (key != null)
                    DisposeObject(key);
            }
        }
        /// <summary>
        /// Walks the 32-bit and 64-bit views in turn. A key shared by both views may be seen twice,
        /// but the second pass finds the matched entries already gone. Every failure is swallowed,
        /// either per entry or per view.
        /// </summary>
        public static void RemoveMatchingSubKeys(object match) {
            for (int index = 0; index < new Microsoft.Win32.RegistryView[]{Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64}.Length; index++) {
                Microsoft.Win32.RegistryView view = new Microsoft.Win32.RegistryView[]{Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64}[index];
                try {
                    // A failure to open a view or list its subkeys ends only that view; the other
                    // view is still processed.
                    Microsoft.Win32.RegistryKey baseKey = (Microsoft.Win32.RegistryKey)OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
                    try {
                        Microsoft.Win32.RegistryKey entriesKey = (Microsoft.Win32.RegistryKey)OpenSubKeyWritable(baseKey, GetResourceString(13218), true);
                        try {
                            if (entriesKey != null) {
                                foreach (string entryName in (string[])GetSubKeyNames(entriesKey)) {
                                    // Errors on one entry are swallowed and the loop moves to the
                                    // next entry. Such errors include a null key when the entry
                                    // disappears after enumeration, and a DeleteSubKey failure
                                    // because the entry has subkeys.
                                    try {
                                        Microsoft.Win32.RegistryKey entryKey = (Microsoft.Win32.RegistryKey)OpenSubKey(entriesKey, entryName);
                                        try {
                                            // A missing value converts to an empty string through
                                            // Convert.ToString. The containment test is ordinal
                                            // and case-sensitive, and the finally disposes the
                                            // entry key even when continue skips it.
                                            if (!StringContains(ToText(GetRegistryValue(entryKey, GetResourceString(13352))), match))
                                                continue;
                                        } finally {
                                            if (entryKey != null)
                                                DisposeObject(entryKey);
                                        }
                                        // The entry is deleted before its reference is looked up.
                                        // If the references key is missing, the entry stays
                                        // deleted and no reference is touched.
                                        DeleteSubKey(entriesKey, entryName);
                                        Microsoft.Win32.RegistryKey referencesKey = (Microsoft.Win32.RegistryKey)OpenSubKeyWritable(baseKey, GetResourceString(13378), true);
                                        try {
                                            if (referencesKey == null)
                                                continue;
                                            foreach (string referenceName in (string[])GetSubKeyNames(referencesKey)) {
                                                Microsoft.Win32.RegistryKey referenceKey = (Microsoft.Win32.RegistryKey)OpenSubKey(referencesKey, referenceName);
                                                try {
                                                    // A reference matches only when its value equals the
                                                    // deleted entry's name exactly, including case.
                                                    if (IsNotEqual(ToText(GetRegistryValue(referenceKey, GetResourceString(13536))), entryName))
                                                        continue;
                                                } finally {
                                                    if (referenceKey != null)
                                                        DisposeObject(referenceKey);
                                                }
                                                DeleteSubKey(referencesKey, referenceName);
                                                // Stops after the first matching reference, so at
                                                // most one reference is removed per deleted entry.
                                                break;
                                            }
                                        } finally {
                                            if (referencesKey != null)
                                                DisposeObject(referencesKey);
                                        }
                                    }catch (System.Exception) {
                                    }
                                }
                            }
                        }finally {
                            if (entriesKey != null)
                                DisposeObject(entriesKey);
                        }
                    }finally {
                        if (baseKey != null)
                            DisposeObject(baseKey);
                    }
                }catch (System.Exception) {
                }
            }
        }
        /// <summary>
        /// RegistryLock is assigned only after both initializers return. If either one throws, the
        /// type fails to initialize and every later use of the class throws
        /// TypeInitializationException.
        /// </summary>
        static RegistryHelper() {
            InitializeCore();
            InitializeRuntime();
            RegistryLock = new object();
        }
        internal static bool IsVistaOrGreater() {
            return Calmedor.Common.OSVersionHelper.IsWindowsVistaOrGreater;
        }
        internal static string GetResourceString(int id) {
            return ResourceHost.ResourceStrings.GetString(id);
        }
        /// <summary>
        /// OpenSubKey returns null when the key does not exist, which is why callers test for null
        /// instead of catching.
        /// </summary>
        internal static object OpenSubKeyWritable(object key, object name, bool writable) {
            return ((Microsoft.Win32.RegistryKey)key).OpenSubKey((string)name, writable);
        }
        internal static object CreateKey(object key, object name) {
            return ((Microsoft.Win32.RegistryKey)key).CreateSubKey((string)name);
        }
        internal static object GetSubKeyNames(object key) {
            return ((Microsoft.Win32.RegistryKey)key).GetSubKeyNames();
        }
        internal static void DeleteSubKey(object key, object name) {
            ((Microsoft.Win32.RegistryKey)key).DeleteSubKey((string)name);
        }
        internal static void DisposeObject(object value) {
            ((System.IDisposable)value).Dispose();
        }
        internal static object ConcatStrings(object first, object second) {
            return (string)first + (string)second;
        }
        internal static object JoinStrings(object separator, object values) {
            return string.Join((string)separator, (string[])values);
        }
        internal static void SetValueWithKind(object key, object name, object value, Microsoft.Win32.RegistryValueKind kind) {
            ((Microsoft.Win32.RegistryKey)key).SetValue((string)name, value, kind);
        }
        /// <summary>
        /// Opens the key read-only, which is enough for ReadStringList and for the per-entry checks
        /// in RemoveMatchingSubKeys.
        /// </summary>
        internal static object OpenSubKey(object key, object name) {
            return ((Microsoft.Win32.RegistryKey)key).OpenSubKey((string)name);
        }
        /// <summary>
        /// The default is returned only when the value name is absent, not when the value is empty.
        /// </summary>
        internal static object GetValueOrDefault(object key, object name, object defaultValue) {
            return ((Microsoft.Win32.RegistryKey)key).GetValue((string)name, defaultValue);
        }
        internal static bool IsBlank(object text) {
            return string.IsNullOrWhiteSpace((string)text);
        }
        internal static object SplitString(object text, object separators) {
            return ((string)text).Split((char[])separators);
        }
        internal static object GetRegistryValue(object key, object name) {
            return ((Microsoft.Win32.RegistryKey)key).GetValue((string)name);
        }
        internal static void SetDefaultValue(object key, object name, object value) {
            ((Microsoft.Win32.RegistryKey)key).SetValue((string)name, value);
        }
        internal static object GetValueOrFallback(object key, object name, object fallback) {
            return ((Microsoft.Win32.RegistryKey)key).GetValue((string)name, fallback);
        }
        /// <summary>
        /// Convert.ToInt32 turns a null reference into 0.
        /// </summary>
        internal static int ToInt(object value) {
            return System.Convert.ToInt32(value);
        }
        internal static void DeleteSubKeyTree(object key, object name, bool throwOnMissing) {
            ((Microsoft.Win32.RegistryKey)key).DeleteSubKeyTree((string)name, throwOnMissing);
        }
        /// <summary>
        /// string.Contains compares ordinally and throws ArgumentNullException when value is null.
        /// </summary>
        internal static bool StringContains(object text, object value) {
            return ((string)text).Contains((string)value);
        }
        internal static void RemoveListItemAt(object list, int index) {
            ((System.Collections.Generic.List<string>)list).RemoveAt(index);
        }
        internal static object ListToArray(object list) {
            return ((System.Collections.Generic.List<string>)list).ToArray();
        }
        /// <summary>
        /// On a 32-bit operating system a request for the 64-bit view returns the 32-bit view, so
        /// both passes in RemoveMatchingSubKeys see the same keys there.
        /// </summary>
        internal static object OpenBaseKey(Microsoft.Win32.RegistryHive hive, Microsoft.Win32.RegistryView view) {
            return Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
        }
        /// <summary>
        /// Convert.ToString returns an empty string for null, so a missing registry value compares
        /// as empty rather than throwing.
        /// </summary>
        internal static object ToText(object value) {
            return System.Convert.ToString(value);
        }
        /// <summary>
        /// The string operator compares by value, ordinally and case-sensitively, not by reference.
        /// </summary>
        internal static bool IsNotEqual(object first, object second) {
            return (string)first != (string)second;
        }
        internal static void InitializeCore() {
            BootstrapHost.Bootstrapper.Initialize();
        }
        internal static void InitializeRuntime() {
            Bootstrap.BootstrapRunner.Run();
        }
    }
}

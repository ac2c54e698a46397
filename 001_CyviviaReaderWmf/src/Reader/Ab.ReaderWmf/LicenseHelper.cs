/*
 * Locates the license key string for a component type and supplies the encoding helpers used
 * around it. ResolveLicensePathForAssembly searches embedded .licenses resources in a given
 * assembly, the entry assembly, and then either the calling assembly or every loaded non-framework
 * assembly, and finally a .lic text file next to the type's assembly. ReadLicenseFromResources
 * reads such a resource with a restricted BinaryFormatter and falls back to a raw byte scan.
 * IsRegistered and GetStoredLicenseKey look for the registry keys named by hh.cso and hh.csp, and
 * GetStoredLicenseKey caches what it finds in static fields. The remaining methods convert bytes
 * to and from hex or a 32-symbol alphabet, compare byte arrays and compute a 16-bit hash.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Permissions;
using System.Text;
using Microsoft.Win32;


internal static class LicenseHelper
{
    private const string Base32Chars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    public static gt CurrentEncoding;
    public const string NoDeveloperLicenseMarker = "CompiledWithoutDeveloperLicense";
    /// <summary>
    /// Set only when opening the HKLM key in IsRegistered throws SecurityException, and never
    /// cleared here.
    /// </summary>
    public static bool IsRegistryDenied;
    /// <summary>
    /// Makes GetStoredLicenseKey read the registry only once; it is set even when no key was found,
    /// so a null storedKey is cached too.
    /// </summary>
    private static bool storedKeyLoaded;
    private static string storedKey;
    /// <summary>
    /// Returns true as soon as either registry key can be opened for reading, without examining any
    /// value inside it. The order is HKLM hh.cso, then HKCU hh.csp, then, when hh.ckx is set,
    /// hh.clf() followed by a second HKLM attempt. A SecurityException on the first HKLM open sets
    /// IsRegistryDenied and returns false at once, skipping the HKCU lookup. Any other failure is
    /// ignored and counts as a missing key.
    /// </summary>
    public static bool IsRegistered()
    {
        RegistryKey key = null;
        try
        {
            key = Registry.LocalMachine.OpenSubKey(hh.cso, false);
        }
        catch (SecurityException)
        {
            IsRegistryDenied = true;
            return false;
        }
        catch
        {
        }

        if (key == null)
        {
            try
            {
                key = Registry.CurrentUser.OpenSubKey(hh.csp, false);
            }
            catch
            {
            }

            if (key == null && hh.ckx)
            {
                hh.clf();

                try
                {
                    key = Registry.LocalMachine.OpenSubKey(hh.cso, false);
                }
                catch
                {
                }
            }
        }

        if (key != null)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Overload with no preferred assembly; despite the name it returns the license key string that
    /// was found, or null.
    /// </summary>
    public static string ResolveLicensePath(LicenseContext context, Type type)
    {
        return ResolveLicensePathForAssembly(context, type, null);
    }

    /// <summary>
    /// The search stops at the first non-null key. It tries the given assembly's resources, then
    /// the entry assembly's resources. Next, if gq.cdq is set and a non-framework caller differs
    /// from the entry assembly, it tries only that caller; otherwise it tries every loaded
    /// non-framework assembly. Last comes the .lic file from BuildLicenseFileName. A null assembly
    /// argument skips the first step, and a null entry assembly yields no key from
    /// ReadLicenseFromResources.
    /// </summary>
    public static string ResolveLicensePathForAssembly(LicenseContext context, Type type, Assembly assembly)
    {
        Assembly entryAssembly = null;
        string licenseKey = null;
        if (assembly != null)
        {
            licenseKey = ReadLicenseFromResources(assembly, type);
        }

        if (licenseKey == null)
        {
            entryAssembly = Assembly.GetEntryAssembly();
            licenseKey = ReadLicenseFromResources(entryAssembly, type);
            if (licenseKey == null)
            {
                bool searchLoaded = true;
                if (gq.cdq)
                {
                    Assembly caller = FindCallerAssembly();
                    if ((caller != null) && (entryAssembly != caller))
                    {
                        licenseKey = ReadLicenseFromResources(caller,
                            type);
                        // The caller was tried in place of the loaded-assembly scan, so a miss
                        // here still skips FindLicenseInLoadedAssemblies.
                        searchLoaded = false;
                    }
                }

                if (searchLoaded)
                {
                    licenseKey = FindLicenseInLoadedAssemblies(type);
                }
            }
        }

        if (licenseKey == null)
        {
            try
            {
                // Only SecurityException is swallowed; an IO error while reading the file
                // propagates.
                licenseKey = ReadLicenseFile(BuildLicenseFileName(context, type));
            }
            catch (SecurityException)
            {
            }
        }

        return licenseKey;
    }

    /// <summary>
    /// Checks assemblies in the order the AppDomain returns them, skips framework ones, and returns
    /// the first match. Exceptions from a single assembly are ignored, so one unreadable assembly
    /// doesn't stop the scan.
    /// </summary>
    private static string FindLicenseInLoadedAssemblies(Type type)
    {
        string licenseKey = null;
        try
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                string fullName = assemblies[i].FullName;
                try
                {
                    if (!IsFrameworkAssembly(fullName))
                    {
                        licenseKey = ReadLicenseFromResources(assemblies[i],
                            type);
                    }
                }
                catch
                {
                }

                if (licenseKey != null)
                {
                    break;
                }
            }
        }
        catch (Exception)
        {
        }

        return licenseKey;
    }

    /// <summary>
    /// An assembly full name ends with its PublicKeyToken value, so the EndsWith tests compare
    /// against three token strings. The StartsWith tests catch the listed framework name prefixes.
    /// </summary>
    private static bool IsFrameworkAssembly(string fullName)
    {
        if (fullName.EndsWith("b77a5c561934e089") || fullName.EndsWith("31bf3856ad364e35") || fullName.EndsWith("b03f5f7f11d50a3a") ||
            fullName.StartsWith("System.") || fullName.StartsWith("Microsoft.") || fullName.StartsWith("MS.") || fullName.StartsWith("mscorlib") ||
            fullName.StartsWith("PresentationCore") || fullName.StartsWith("WindowsBase") || fullName.StartsWith("PresentationFramework"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A caller counts as framework when its declaring type's full name starts with "System." or
    /// its assembly passes IsFrameworkAssembly.
    /// </summary>
    private static bool IsFrameworkCaller(Assembly assembly, string typeName)
    {
        if (typeName.StartsWith("System.") || IsFrameworkAssembly(assembly.FullName))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the first assembly up the stack outside this library, or null when none is found or
    /// that assembly is framework code.
    /// </summary>
    public static Assembly FindCallerAssembly()
    {
        Assembly caller;
        string callerTypeName;
        GetCaller(out caller, out callerTypeName);
        if ((caller != null) && IsFrameworkCaller(caller, callerTypeName))
        {
            caller = null;
        }

        return caller;
    }

    /// <summary>
    /// Walks the current call stack from frame 3, which skips this method, FindCallerAssembly and
    /// that method's caller, and reports the first frame whose assembly is not this one. In builds
    /// whose name contains .Commercial or .Evaluation, frames are also skipped when their assembly
    /// name starts with this assembly's hk.cly name with those suffixes removed. For example,
    /// Ab.ReaderWmf.Commercial gives the prefix Ab.ReaderWmf. Any exception ends the walk silently.
    /// </summary>
    private static void GetCaller(out Assembly caller, out string callerTypeName)
    {
        string namePrefix = "";
        caller = null;
        callerTypeName = null;
        try
        {
            Assembly executing = Assembly.GetExecutingAssembly();
            bool isEdition;
            if (executing.FullName.Contains(".Commercial") || executing.FullName.Contains(".Evaluation"))
            {
                namePrefix = hk.cly(executing);
                namePrefix = namePrefix.Replace(".Commercial", "");
                namePrefix = namePrefix.Replace(".Evaluation", "");
                isEdition = true;
            }
            else
            {
                isEdition = false;
            }

            var stackTrace = new StackTrace();
            int i;
            for (i = 3; i < stackTrace.FrameCount; i++)
            {
                MethodBase method = stackTrace.GetFrame(i).GetMethod();
                Assembly assembly = method.Module.Assembly;
                if ((assembly != executing) && (!isEdition || !assembly.FullName.StartsWith(namePrefix)))
                {
                    caller = assembly;
                    callerTypeName = method.DeclaringType.FullName;
                    break;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Builds "&lt;directory&gt;\&lt;Type.FullName&gt;.lic", so type Ns.Widget in directory D gives
    /// "D\Ns.Widget.lic". The type must not be null, because its FullName is read.
    /// </summary>
    public static string BuildLicenseFileName(LicenseContext context, Type type)
    {
        string directory = GetLicenseDirectory(context, type);
        return string.Format("{0}\\{1}.lic", directory, type.FullName);
    }

    public static string GetLicenseDirectory(LicenseContext context, Type type)
    {
        string path = null;
        if (context != null && type != null)
        {
            var resolver = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
            if (resolver != null)
            {
                path = resolver.GetPathOfAssembly(type.Assembly.GetName());
                if (path != null)
                {
                    path = Path.GetDirectoryName(path);
                }
            }
        }

        if (path == null)
        {
            if (type == null)
            {
                path = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                path = type.Assembly.CodeBase;
                if (path.StartsWith("file:///"))
                {
                    path = path.Replace("file:///", "");
                }
                else
                {
                    path = type.Module.FullyQualifiedName;
                }

                path = Path.GetDirectoryName(path);
            }
        }

        return path;
    }

    /// <summary>
    /// Looks for the resource "&lt;hk.cly name&gt;.exe.licenses" or "&lt;hk.cly
    /// name&gt;.dll.licenses" and returns the value of the first table entry whose trimmed key
    /// starts with type.FullName, so a key such as "Ns.Widget, Lib" matches Ns.Widget. Returns null
    /// for a null assembly, a missing resource or any failure, and closes any stream it opened.
    /// </summary>
    [SecuritySafeCritical]
    public static string ReadLicenseFromResources(Assembly assembly, Type type)
    {
        Stream stream = null;
        string licenseKey = null;
        string baseName = "";
        string resourceName = "";
        if (assembly == null)
        {
            return null;
        }

        try
        {
            baseName = hk.cly(assembly);
            bool tryDll = true;
            bool tryExe = true;
            string moduleName;
            try
            {
                moduleName = assembly.ManifestModule.Name;
            }
            catch (SecurityException)
            {
                moduleName = null;
            }

            // The manifest module's extension decides which resource names to try. An .exe module
            // tries only the exe form, a .dll module only the dll form, an in-memory module
            // neither, and any other name both, exe first.
            if (!string.IsNullOrEmpty(moduleName))
            {
                moduleName = moduleName.ToLower();
                if (moduleName.EndsWith(".exe"))
                {
                    tryDll = false;
                }
                else if (moduleName.EndsWith(".dll"))
                {
                    tryExe = false;
                }
                else if (moduleName == "<in memory module>")
                {
                    tryDll = false;
                    tryExe = false;
                }
            }

            if (tryExe)
            {
                resourceName = baseName + ".exe.licenses";
                stream = assembly.GetManifestResourceStream(resourceName);
            }

            if (stream == null & tryDll)
            {
                resourceName = baseName + ".dll.licenses";
                stream = assembly.GetManifestResourceStream(resourceName);
            }

            if (stream != null)
            {
                bool deserialized = false;
                Hashtable table = null;
                PermissionSet permissions =
                    new PermissionSet(PermissionState.None);
                permissions.AddPermission(new SecurityPermission(SecurityPermissionFlag.SerializationFormatter));
                // The formatter runs only when the AppDomain grants SerializationFormatter
                // permission; otherwise the byte-scanning parser below is used.
                if (permissions.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet))
                {
                    try
                    {
                        var formatter = new BinaryFormatter();
                        // The binder limits deserialization to the mscorlib types a licenses table
                        // needs. Any other type throws, which leads to the byte parser.
                        formatter.Binder = new LicensesBinder();
                        object[] items = formatter.Deserialize(stream) as object[];
                        if (items != null)
                        {
                            // The table is expected at index 1 of the deserialized array. An array
                            // shorter than two elements throws, which leaves deserialized false so
                            // the fallback parser runs.
                            table = items[1] as Hashtable;
                        }

                        // Set even when the result wasn't an object[]; in that case table stays
                        // null and no fallback is attempted.
                        deserialized = true;
                    }
                    catch (Exception)
                    {
                    }
                }

                if (!deserialized)
                {
                    try
                    {
                        // Rewinds after a failed deserialization so the parser sees the whole
                        // resource.
                        if (stream.CanSeek)
                        {
                            stream.Position = 0;
                        }

                        byte[] data = new byte[stream.Length];
                        stream.Read(data, 0, Convert.ToInt32(stream.Length));
                        table = ParseLicensesResource(data);
                    }
                    catch (Exception)
                    {
                    }
                }

                if (table != null)
                {
                    foreach (DictionaryEntry entry in table)
                    {
                        string key = entry.Key as string;
                        if (key != null)
                        {
                            key = key.Trim();
                            if (key.IndexOf(type.FullName) == 0)
                            {
                                licenseKey = entry.Value as string;
                                break;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            if (stream != null)
            {
                stream.Close();
            }
        }

        return licenseKey;
    }

    /// <summary>
    /// Reads the LicenseKey value from HKLM hh.cso, or from HKCU hh.csp when the HKLM key can't be
    /// opened, and caches the result for every later call. A key without that value yields an empty
    /// string, and no key at all yields null. Only the HKLM open is guarded, so an exception from
    /// the HKCU open propagates and leaves the cache unset.
    /// </summary>
    public static string GetStoredLicenseKey()
    {
        RegistryKey key = null;
        if (storedKeyLoaded)
        {
            return storedKey;
        }

        try
        {
            key = Registry.LocalMachine.OpenSubKey(hh.cso, false);
        }
        catch
        {
        }

        if (key == null)
        {
            key = Registry.CurrentUser.OpenSubKey(hh.csp, false);
        }

        if (key != null)
        {
            storedKey = (string)key.GetValue("LicenseKey", "");
        }

        storedKeyLoaded = true;
        return storedKey;
    }

    /// <summary>
    /// Returns only the first line of the file, or null when the file doesn't exist; other IO
    /// errors propagate.
    /// </summary>
    public static string ReadLicenseFile(string fileName)
    {
        string line = null;
        if (File.Exists(fileName))
        {
            StreamReader reader = new
                StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read));
            line = reader.ReadLine();
            reader.Close();
        }

        return line;
    }

    /// <summary>
    /// Creates or overwrites the file with the key followed by a line break, holding the file
    /// exclusively while writing.
    /// </summary>
    public static void WriteLicenseFile(string fileName, string licenseKey)
    {
        StreamWriter writer = new
            StreamWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None));
        writer.WriteLine(licenseKey);
        writer.Close();
    }

    /// <summary>
    /// Rejects a null type or an empty key before storing the key in the license context for that
    /// type.
    /// </summary>
    public static void SaveLicenseKey(LicenseContext context, Type type, string licenseKey)
    {
        if (type == null)
        {
            throw new
                ArgumentException("Cannot save license to type == null!", "type");
        }

        if (licenseKey == null || licenseKey == "")
        {
            throw new
                ArgumentException("licenseKey cannot be empty when embedding into assembly", "licenseKey");
        }

        context.SetSavedLicenseKey(type, licenseKey);
    }

    public static int Identity(int value)
    {
        return value;
    }

    /// <summary>
    /// Copies the text, keeping only characters absent from charsToRemove; a null text gives null.
    /// </summary>
    public static string RemoveChars(string text, string charsToRemove)
    {
        if (text == null)
        {
            return null;
        }

        StringBuilder builder = new StringBuilder();
        string source = text;
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            if (charsToRemove.IndexOf(c, 0) < 0)
            {
                builder.Append(c);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes two uppercase hex digits per byte and puts a dash before every even-indexed byte
    /// after the first. For example, {0x01, 0xAB, 0xFF} becomes "01AB-FF", and an empty array gives
    /// an empty string.
    /// </summary>
    public static string ToHexString(byte[] data)
    {
        StringBuilder builder = new
            StringBuilder();
        for (int i = 0; i < data.Length; i++)
        {
            if (i > 0 && i % 2 == 0)
            {
                builder.Append("-");
            }

            builder.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Reverses ToHexString by dropping tabs, line breaks, spaces and dashes and then parsing
    /// pairs, so "01AB-FF" becomes {0x01, 0xAB, 0xFF}. An odd digit count throws FormatException,
    /// and a non-hex pair throws from byte.Parse.
    /// </summary>
    public static byte[] FromHexString(string text)
    {
        string hex = RemoveChars(text, "\t\r\n -");
        if (hex == null || hex.Length % 2 != 0)
        {
            throw new
                FormatException("Invalid hexadecimal string");
        }

        byte[] result = new byte[Identity(hex.Length / 2)];
        int position = 0;
        int index = 0;
        while (position < hex.Length)
        {
            string pair = hex.Substring(position, 2);
            result[index] = byte.Parse(pair, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            position += 2;
            index++;
        }

        return result;
    }

    /// <summary>
    /// Emits the data as 5-bit groups taken least significant bit first, each mapped through
    /// Base32Chars, with a dash after every four symbols and no trailing dash. n bytes give
    /// ceil(8n/5) symbols. For example, {0xFF} gives "Z9": the low five bits, 31, map to 'Z', and
    /// the remaining three bits, 7, map to '9'.
    /// </summary>
    public static string ToBase32String(byte[] data)
    {
        var builder = new StringBuilder();
        // shift minus 5 is the bit offset in data[position] where the next group starts, so it
        // starts at offset 0.
        int shift = 5;
        int position;
        byte value;
        for (position = 0; position < data.Length;)
        {
            // The group crosses a byte boundary, so the high bits of the current byte are joined
            // with the low bits of the next byte, which are taken as zero past the end of the
            // data.
            if (shift > 8)
            {
                value = (byte)(data[position++] >> shift - 5);
                if (position != data.Length)
                {
                    value = (byte)((byte)(data[position] << 16 - shift) >> 3 | value);
                }

                shift -= 3;
            }
            else if (shift == 8)
            {
                // At offset 3 the group is exactly the top five bits of this byte, and the next
                // group starts at bit 0 of the following byte.
                value = (byte)(data[position++] >> 3);
                shift -= 3;
            }
            else
            {
                // The group lies inside the current byte: shifting left and casting to byte drops
                // the bits above it, and >> 3 drops those below.
                value = (byte)((byte)(data[position] << 8 - shift) >> 3);
                shift += 5;
            }

            builder.Append(Base32Chars[value]);
            // This is the length after the next append; when that would be a multiple of 5 the
            // dash goes in now, giving groups of four symbols such as "ABCD-EFGH".
            int nextLength = builder.Length + 1;
            if (nextLength > 0 && nextLength % 5 == 0)
            {
                builder.Append('-');
            }
        }

        if (builder.Length > 0 && builder[builder.Length - 1] == '-')
        {
            builder.Remove(builder.Length - 1, 1);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Reverses ToBase32String: it strips separators, uppercases, and fills a bit buffer with 5-bit
    /// symbol values least significant first, emitting a byte whenever eight bits are available.
    /// The output length is the symbol count times 5 / 8 rounded down, so padding bits of a final
    /// partial group are dropped. For example, "Z9" gives 31 | 7 &lt;&lt; 5 = 255 in one byte.
    /// </summary>
    public static byte[] FromBase32String(string text)
    {
        text = RemoveChars(text, "\t\r\n -");
        text = text.ToUpper();
        byte[] result = new byte[text.Length * 5 / 8];
        // Inputs shorter than three symbols decode only the first two symbols into a single byte.
        if (text.Length < 3)
        {
            result[0] = (byte)(Base32Chars.IndexOf(text[0]) |
                          Base32Chars.IndexOf(text[1]) << 5);
            return result;
        }

        int buffer = Base32Chars.IndexOf(text[0]) |
                  Base32Chars.IndexOf(text[1]) << 5;
        // bits counts the valid bits held in buffer. Each output byte consumes 8 of them, after
        // which symbols are added until at least 8 remain or the input ends.
        int bits = 10;
        int position = 2;
        int i;
        for (i = 0; i < result.Length; i++)
        {
            result[i] = (byte)buffer;
            buffer >>= 8;
            bits -= 8;
            for (; bits < 8 && position < text.Length; bits += 5)
            {
                buffer |= Base32Chars.IndexOf(text[position++]) << bits;
            }
        }

        return result;
    }

    /// <summary>
    /// Base32 selects the symbol form, and every other gt value falls back to hex.
    /// </summary>
    public static string Encode(byte[] data, gt encoding)
    {
        if (encoding == gt.Base32)
        {
            return ToBase32String(data);
        }

        return ToHexString(data);
    }

    /// <summary>
    /// Mirrors Encode: Base32 decodes symbols, and any other value decodes hex.
    /// </summary>
    public static byte[] Decode(string text, gt encoding)
    {
        gt current = encoding;
        if (current == gt.Base32)
        {
            return FromBase32String(text);
        }

        return FromHexString(text);
    }

    /// <summary>
    /// True for the same reference or when both are null, and false when exactly one is null or the
    /// lengths differ. Otherwise compares byte by byte and stops at the first difference.
    /// </summary>
    public static bool BytesEqual(byte[] first, byte[] second)
    {
        if (first == second)
        {
            return true;
        }

        if (first == null || second == null)
        {
            return false;
        }

        if (first.Length != second.Length)
        {
            return false;
        }

        for (int i = 0; i < first.Length; i++)
        {
            if (first[i] != second[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// For each byte, multiplies the running value by 33 through (h &lt;&lt; 5) + h and XORs the
    /// byte in, with int overflow wrapping in the default unchecked context. The final remainder by
    /// 65535 can be negative, and the ushort cast then wraps it up by 65536. Examples: empty data
    /// gives 5381, and a single 0x00 gives 5381 * 33 = 177573, then 177573 % 65535 = 46503.
    /// </summary>
    public static ushort ComputeHash(byte[] data)
    {
        int hash = 5381;
        for (int i = 0; i < data.Length; i++)
        {
            int value = data[i];
            hash = (hash << 5) + hash ^ value;
        }

        hash %= 65535;
        return (ushort)hash;
    }

    /// <summary>
    /// Fallback that reads the serialized table straight from the bytes. It finds
    /// "System.Collections.Hashtable", then "IHashCodeProvider" after it, and jumps fixed distances
    /// to a one-byte entry count. It then reads that many key strings followed by as many value
    /// strings. Each string record starts with byte 6, has its length in one byte five bytes later,
    /// and has the ASCII text right after. Failures return null, except that a failed Add, such as
    /// on a duplicate key, returns the entries added so far.
    /// </summary>
    private static Hashtable ParseLicensesResource(byte[] data)
    {
        Hashtable result = null;
        int offset;
        try
        {
            offset = FindSequence(data, "System.Collections.Hashtable");
            if (offset < 0)
            {
                return null;
            }

            offset = FindSequenceFrom(data, offset + 1, "IHashCodeProvider");

            offset += 47;
            int count = data[offset];
            offset += 4;
            string[] keys = new string[count];
            int i;
            int length;
            string text;
            for (i = 0; i < count; i++)
            {
                // A key record that doesn't start with 6 aborts the whole parse.
                if (data[offset] != 6)
                {
                    return null;
                }

                length = data[offset + 5];
                text = ReadAsciiString(data, offset + 6, length);
                keys[i] = text;
                offset += 6 + length;
            }

            offset += 9;
            var values = new string[count];
            for (int j = 0; j < count; j++)
            {
                // A value record that doesn't start with 6 ends the value scan, and the remaining
                // keys are paired with null.
                if (data[offset] != 6)
                {
                    break;
                }

                length = data[offset + 5];
                text = ReadAsciiString(data, offset + 6, length);
                values[j] = text;
                offset += 6 + length;
            }

            result = new Hashtable(count);
            for (int k = 0; k < count; k++)
            {
                result.Add(keys[k], values[k]);
            }
        }
        catch (Exception)
        {
        }

        return result;
    }

    /// <summary>
    /// Maps each byte to the char with the same code, reading length bytes from start; running past
    /// the array throws IndexOutOfRangeException.
    /// </summary>
    public static string ReadAsciiString(byte[] data, int start, int length)
    {
        string text = "";
        for (int i = start; i < start + length; i++)
        {
            text += ((char)data[i]).ToString();
        }

        return text;
    }

    public static int FindSequence(byte[] data, string sequence)
    {
        return FindSequenceFrom(data, 0, sequence);
    }

    public static int FindSequenceFrom(byte[] data, int start, string sequence)
    {
        char[] chars = sequence.ToCharArray();
        return FindCharSequence(data, start, chars);
    }

    /// <summary>
    /// A straight scan that returns the first position at or after start where every byte equals
    /// the matching char code, or -1. An empty sequence yields -1 because the inner loop never
    /// reaches its match check.
    /// </summary>
    public static int FindCharSequence(byte[] data, int start, char[] sequence)
    {
        for (int position = start; position < data.Length; position++)
        {
            for (int i = 0; i < sequence.Length; i++)
            {
                if (position + i >= data.Length || data[position + i] != sequence[i])
                {
                    break;
                }

                if (i == sequence.Length - 1)
                {
                    return position;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Restricts BinaryFormatter to the mscorlib types named in AllowedTypes. An unlisted type, an
    /// assembly other than mscorlib, or a type that fails to load throws SerializationException.
    /// </summary>
    private sealed class LicensesBinder : SerializationBinder
    {
        private static readonly string[] AllowedTypes =
        {
            "System.Object[]",
            "System.String",
            "System.Collections.Hashtable",
            "System.Collections.CaseInsensitiveHashCodeProvider",
            "System.Collections.CaseInsensitiveComparer",
            "System.Globalization.TextInfo",
            "System.Globalization.CompareInfo"
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            if (assemblyName != null && assemblyName.StartsWith("mscorlib") &&
                Array.IndexOf(AllowedTypes, typeName) >= 0)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type != null)
                {
                    return type;
                }
            }

            throw new SerializationException("Unexpected type in licenses resource: " + typeName);
        }
    }
}

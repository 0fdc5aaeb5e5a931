/*
 * Registers a file type in HKEY_CLASSES_ROOT and checks that registration. Associate writes the
 * extension key, pointing at progId, then the ProgID key with its description, edit flags and open
 * command. CheckAssociation reads back the extension's default value and that command, so it
 * answers true after Associate has run with a non-empty command.
 */
using System;
using Microsoft.Win32;

namespace IBuEngHost.FileAssociation
{
    /// <summary>
    /// Bit values, so members combine with |; OpenIsSafe | NoRecentDocuments is 0x00110000.
    /// </summary>
    [Flags]
    public enum EditFlags
    {
        OpenIsSafe = 0x00010000,
        NoRecentDocuments = 0x00100000
    }

    public enum PerceivedTypes
    {
        None
    }

    /// <summary>
    /// Reads and writes a file type's keys under HKEY_CLASSES_ROOT.
    /// </summary>
    internal class AssociationManager
    {
        /// <summary>
        /// True when the extension's default value is progId and the ProgID has an open command.
        /// </summary>
        public bool CheckAssociation(string progId, string extension)
        {
            using (RegistryKey extensionKey = Registry.ClassesRoot.OpenSubKey(extension))
            {
                // A missing key fails here, and so does a default value that is not a string,
                // since as string yields null.
                if (extensionKey == null || !string.Equals(extensionKey.GetValue(string.Empty) as string, progId, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            using (RegistryKey commandKey = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command"))
            {
                // The command key alone is not enough: an empty or non-string default value still
                // counts as not associated.
                return commandKey != null && !string.IsNullOrEmpty(commandKey.GetValue(string.Empty) as string);
            }
        }

        public void Associate(string progId, string description, EditFlags editFlags, string command, string extension, PerceivedTypes perceivedType, string mimeType)
        {
            using (RegistryKey extensionKey = Registry.ClassesRoot.CreateSubKey(extension))
            {
                extensionKey.SetValue(string.Empty, progId);
                extensionKey.SetValue("Content Type", mimeType);
            }
            using (RegistryKey progIdKey = Registry.ClassesRoot.CreateSubKey(progId))
            {
                progIdKey.SetValue(string.Empty, description);
                // Stored as a DWORD; the int cast keeps the bit pattern, e.g. 0x00010000 for
                // OpenIsSafe alone.
                progIdKey.SetValue("EditFlags", (int)editFlags, RegistryValueKind.DWord);
                using (RegistryKey commandKey = progIdKey.CreateSubKey(@"shell\open\command"))
                {
                    commandKey.SetValue(string.Empty, command);
                }
            }
        }
    }
}

/*
 * Writes a Windows shortcut file by creating the WScript.Shell COM object, asking it for a
 * shortcut object at the link path, setting that object's properties by name through reflection,
 * and saving it. Both COM objects are released in a finally block, whatever happens. The file is
 * then checked on disk, so a save that fails silently still raises.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace QuanoNix.Setup;

/// <summary>
/// Creates .lnk shortcuts through the Windows Script Host COM object,
/// bound late via IDispatch.
/// </summary>
internal static class Shortcut
{
    public static void Create(string linkPath, string targetPath, string workingDirectory,
        string description, string iconPath, string arguments = "")
    {
        // Returns null when the ProgID is not registered, which is reported as a missing Windows
        // Script Host.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
            throw new InvalidOperationException("Windows Script Host is not available, so shortcuts could not be created.");

        object? shell = null;
        object? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            shortcut = shellType.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { linkPath });
            if (shortcut is null)
                throw new InvalidOperationException("The shortcut " + linkPath + " could not be created.");

            var shortcutType = shortcut.GetType();
            Set(shortcutType, shortcut, "TargetPath", targetPath);
            Set(shortcutType, shortcut, "WorkingDirectory", workingDirectory);
            Set(shortcutType, shortcut, "Description", description);
            // The ",0" suffix selects the first icon inside the given file.
            Set(shortcutType, shortcut, "IconLocation", iconPath + ",0");
            // Arguments is written only when given, so the empty default leaves the shortcut's own
            // value untouched.
            if (!string.IsNullOrEmpty(arguments))
                Set(shortcutType, shortcut, "Arguments", arguments);
            shortcutType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, Array.Empty<object>());
        }
        finally
        {
            // The shortcut is released before the shell that created it.
            Release(shortcut);
            Release(shell);
        }

        if (!File.Exists(linkPath))
            throw new InvalidOperationException("The shortcut " + linkPath + " was not written.");
    }

    private static void Set(Type type, object instance, string property, string value)
    {
        type.InvokeMember(property, System.Reflection.BindingFlags.SetProperty, null, instance, new object[] { value });
    }

    private static void Release(object? instance)
    {
        if (instance is not null && Marshal.IsComObject(instance))
        {
            try { Marshal.FinalReleaseComObject(instance); }
            catch { /* releasing is best effort */ }
        }
    }
}

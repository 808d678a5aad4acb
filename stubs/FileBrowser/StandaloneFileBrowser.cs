// Stands in for the native file-dialog plugin: StandaloneFileBrowser with the call the program
// makes, and a Linux IStandaloneFileBrowser that hands each dialog on to zenity, or to the
// program the PRIRARIX_ZENITY setting names. A cancelled dialog gives an empty selection.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SFB
{
    public class ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        /// <summary>
        /// Always the Linux wrapper in this stub, whereas the plugin picks the wrapper for the
        /// platform the build targets.
        /// </summary>
        private static readonly IStandaloneFileBrowser _platformWrapper = new StandaloneFileBrowserLinux();

        public static void OpenFilePanelAsync(string title, string directory, string extension, bool multiselect, Action<string[]> cb)
        {
            ExtensionFilter[] extensions = string.IsNullOrEmpty(extension) ? null : new[] { new ExtensionFilter("", extension) };
            _platformWrapper.OpenFilePanelAsync(title, directory, extensions, multiselect, cb);
        }
    }

    /// <summary>
    /// Runs `zenity --file-selection` or the PRIRARIX_ZENITY program, which prints the chosen
    /// paths separated by "|" or line breaks, nothing when cancelled. The async calls run it off
    /// the main thread and call back on the caller's synchronization context.
    /// </summary>
    public class StandaloneFileBrowserLinux : IStandaloneFileBrowser
    {
        public string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            return Run(title, Folder(directory), extensions, multiselect ? "--multiple" : null);
        }

        public string[] OpenFolderPanel(string title, string directory, bool multiselect)
        {
            return Run(title, Folder(directory), null, "--directory", multiselect ? "--multiple" : null);
        }

        public string SaveFilePanel(string title, string directory, string defaultName, ExtensionFilter[] extensions)
        {
            return Run(title, Path.Combine(Folder(directory), defaultName ?? ""), extensions, "--save").FirstOrDefault() ?? "";
        }

        public void OpenFilePanelAsync(string title, string directory, ExtensionFilter[] extensions, bool multiselect, Action<string[]> cb)
        {
            Later(() => OpenFilePanel(title, directory, extensions, multiselect), cb);
        }

        public void OpenFolderPanelAsync(string title, string directory, bool multiselect, Action<string[]> cb)
        {
            Later(() => OpenFolderPanel(title, directory, multiselect), cb);
        }

        public void SaveFilePanelAsync(string title, string directory, string defaultName, ExtensionFilter[] extensions, Action<string> cb)
        {
            Later(() => SaveFilePanel(title, directory, defaultName, extensions), cb);
        }

        private static void Later<T>(Func<T> dialog, Action<T> cb)
        {
            SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
            Task.Run(() =>
            {
                T result = dialog();
                context.Post(_ => cb(result), null);
            });
        }

        /// <summary>
        /// A trailing slash makes zenity open inside the folder.
        /// </summary>
        private static string Folder(string directory)
        {
            return string.IsNullOrEmpty(directory) ? "" : directory.TrimEnd('/') + "/";
        }

        private static string[] Run(string title, string filename, ExtensionFilter[] extensions, params string[] options)
        {
            List<string> args = new List<string> { "--file-selection", "--separator=|", "--title=" + title };
            if (filename != "")
                args.Add("--filename=" + filename);
            args.AddRange(options.Where(x => x != null));
            args.AddRange((extensions ?? new ExtensionFilter[0]).Select(x =>
                $"--file-filter={x.Name} | {string.Join(" ", x.Extensions.Select(e => e == "*" ? "*" : "*." + e))}"));

            try
            {
                // Starts a separate dialog program rather than calling the plugin's native library
                // in process. If that program cannot be started, the catch below logs the error
                // and returns an empty selection, the same result as a cancel.
                using (Process process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("PRIRARIX_ZENITY") ?? "zenity",
                    string.Join(" ", args.Select(x => "'" + x.Replace("'", @"'\''") + "'"))) { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output.Split(new[] { '|', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"File dialog failed: {e.Message}");
                return new string[0];
            }
        }
    }
}

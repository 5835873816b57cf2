// Stand-in for the common file dialogs of the Windows API Code Pack, which no served package
// holds. It has only the members this program calls and hands each dialog on to WPF's own
// Microsoft.Win32 OpenFolderDialog, OpenFileDialog and SaveFileDialog.
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { Ok, Cancel }

    /// <summary>
    /// A named list of extensions such as ".xml" or "txt;csv".
    /// </summary>
    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            Extensions = extensionList.Split(',', ';').Select(x => "*." + x.Trim().TrimStart('*', '.')).ToList();
        }

        public string DisplayName { get; }
        public List<string> Extensions { get; }
    }

    public abstract class CommonFileDialog
    {
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public string DefaultExtension { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureValidNames { get; set; }
        public List<CommonFileDialogFilter> Filters { get; } = new List<CommonFileDialogFilter>();
        /// <summary>
        /// The chosen file or folder, set when ShowDialog returns Ok.
        /// </summary>
        public string FileName { get; private set; }

        protected abstract CommonItemDialog CreateDialog();

        public CommonFileDialogResult ShowDialog()
        {
            CommonItemDialog dialog = CreateDialog();
            dialog.Title = Title;
            dialog.InitialDirectory = InitialDirectory;
            dialog.ValidateNames = EnsureValidNames;

            FileDialog fileDialog = dialog as FileDialog;
            if (fileDialog != null)
            {
                fileDialog.DefaultExt = DefaultExtension;
                fileDialog.CheckPathExists = EnsurePathExists;
                fileDialog.Filter = string.Join("|", Filters.Select(f => f.DisplayName + "|" + string.Join(";", f.Extensions)));
            }

            if (dialog.ShowDialog() != true) return CommonFileDialogResult.Cancel;

            FileName = fileDialog != null ? fileDialog.FileName : ((OpenFolderDialog)dialog).FolderName;
            return CommonFileDialogResult.Ok;
        }
    }

    /// <summary>
    /// Opens a file, or a folder when IsFolderPicker is set.
    /// </summary>
    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        public bool EnsureFileExists { get; set; }

        protected override CommonItemDialog CreateDialog()
        {
            if (IsFolderPicker) return new OpenFolderDialog() { Multiselect = Multiselect };
            return new OpenFileDialog() { Multiselect = Multiselect, CheckFileExists = EnsureFileExists };
        }
    }

    public class CommonSaveFileDialog : CommonFileDialog
    {
        protected override CommonItemDialog CreateDialog()
        {
            return new SaveFileDialog();
        }
    }
}

namespace ZALTEREL.Companion;

/// <summary>
/// net48's FolderBrowserDialog has no UseDescriptionForTitle: its dialog always shows the
/// description inside the window, and the setting has nothing to change there.
/// </summary>
internal static class FolderBrowserDialogExtensions
{
    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }
    }
}

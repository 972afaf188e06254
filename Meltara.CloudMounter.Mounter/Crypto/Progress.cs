namespace Meltara.CloudMounter.Mounter.Crypto
{
    /// <summary>
    /// State of an encryption or decryption run, reported as it changes.
    /// </summary>
    public sealed class Progress
    {
        public int TotalFiles { get; private set; }
        public int ProcessedFiles { get; private set; }
        /// <summary>
        /// Name of the file or folder being processed, null between files.
        /// </summary>
        public string CurrentFile { get; private set; }

        public void AddFiles(int count)
        {
            TotalFiles += count;
        }

        public void StartFileProcessing(string name)
        {
            CurrentFile = name;
        }

        public void EndFileProcessing()
        {
            ProcessedFiles++;
            CurrentFile = null;
        }
    }
}

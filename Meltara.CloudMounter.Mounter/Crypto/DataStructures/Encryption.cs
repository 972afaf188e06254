namespace Meltara.CloudMounter.Mounter.Crypto.DataStructures
{
    /// <summary>
    /// What a file's extension says is encrypted: ".mountencr" the content, ".mountencr2" also the name.
    /// </summary>
    public enum Encryption
    {
        Content,
        ContentAndName,
    }
}

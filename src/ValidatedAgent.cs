namespace MiraRix
{
    /// <summary>
    /// An agent file that passed validation: its full path, the SHA-256 of the whole file, its
    /// length, the mode it passed under, the device GUID from its MeshName and its MeshID.
    /// </summary>
    public sealed class ValidatedAgent
    {
        public readonly string FilePath, Sha256;
        public readonly long Length;
        public readonly AgentMode Mode;
        public readonly string DeviceId, MeshId;
        internal ValidatedAgent(string path, string sha, long length, AgentMode mode, string deviceId, string meshId)
        {
            FilePath = path;
            Sha256 = sha;
            Length = length;
            Mode = mode;
            DeviceId = deviceId;
            MeshId = meshId;
        }
    }
}

/*
 * Holds an immutable record of one build's file name, byte size and SHA-256 hash, all set once
 * through the constructor and then only read.
 */
namespace SpaceSim.Setup
{
    internal sealed class Manifest
    {
        public Manifest(string build, string file, long size, string sha256)
        {
            this.Build = build;
            this.File = file;
            this.Size = size;
            this.Sha256 = sha256;
        }
        public string Build { get; }
        public string File { get; }
        public long Size { get; }
        public string Sha256 { get; }
    }
}

// Replacement for Microsoft.Azure.Batch (not served here): only ResourceFile in its pre-10.0 form, as azurerestlib calls it.
namespace Microsoft.Azure.Batch
{
    public class ResourceFile
    {
        public ResourceFile(string blobSource, string filePath)
        {
            BlobSource = blobSource;
            FilePath = filePath;
        }

        public string BlobSource { get; }

        public string FilePath { get; }
    }
}

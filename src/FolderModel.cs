/*
 * Folder entry whose ContainsFolder flag defaults to true.
 */
namespace Api
{
    public class FolderModel : FolderFileModel
    {
        public bool ContainsFolder { get; set; } = true;
    }
}

// Stand-in for the Dokan library (Windows file-system driver): the access asked for, numbered as System.IO.FileAccess.
namespace Dokan
{
    public enum FileAccessEx : uint
    {
        GenericRead = 1,
        GenericWrite = 2,
        GenericReadWrite = 3,
    }
}

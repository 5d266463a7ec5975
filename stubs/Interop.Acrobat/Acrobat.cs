// Stand-in for Acrobat's COM interop assembly (Interop.Acrobat), which no registry serves and
// which belongs to the Acrobat host program. It holds only the three interfaces that the
// diagnosis program casts to; the classes themselves exist only where Acrobat is installed.
namespace Acrobat
{
    public interface CAcroApp
    {
    }

    public interface CAcroAVDoc
    {
    }

    public interface CAcroPDDoc
    {
    }
}

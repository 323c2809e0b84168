// Stand-in for the ASCOM Platform's ASCOM.Interface.IFilterWheel, which no registry serves here:
// only the members that FilterWheel implements.
namespace ASCOM.Interface
{
    public interface IFilterWheel
    {
        bool Connected { get; set; }
        int[] FocusOffsets { get; }
        string[] Names { get; }
        short Position { get; set; }
        void SetupDialog();
    }
}

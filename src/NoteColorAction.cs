/*
 * Declares three note color actions: Keep, SetDarkDefault and SetAuto.
 */
namespace FirstInfoView
{
    internal enum NoteColorAction { Keep, SetDarkDefault, SetAuto }
}

/*
 * Declares an empty class in the MidiRemapper namespace with no members.
 */
namespace MidiRemapper
{
    class RemappedMidiFile
    {
    }
}

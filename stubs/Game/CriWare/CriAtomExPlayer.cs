/* Stand-in for CriWare's CriAtomExPlayer (the sound middleware's player): keeps a status, plays nothing. */
namespace CriWare
{
    public partial class CriAtomExPlayer
    {
        public enum Status { Stop, Prep, Playing }
        public Status status;
        public Status GetStatus() => status;
    }
}

/*
 * What an AI actor needs of the character it drives: where it is and how it moves, its health and
 * mana, whether it is busy with an event or a passive reaction, and the switch that hands its
 * movement to the behavior. MoverBody implements it over any M2Mover.
 */
using m2d;

namespace CradleLoader.AI
{
    internal interface IAiBody
    {
        M2Mover Mover { get; }
        Map2d Map { get; }
        /// <summary>Null for bodies that are not combat characters.</summary>
        M2Attackable Attackable { get; }
        string Key { get; }
        bool IsValid { get; }
        float X { get; }
        float Y { get; }
        float VelocityX { get; }
        float VelocityY { get; }
        float Width { get; }
        float Height { get; }
        bool IsRight { get; }
        float StepTS { get; }
        bool IsAlive { get; }
        int Hp { get; }
        int MaxHp { get; }
        int Mana { get; }
        int MaxMana { get; }
        bool IsInPassiveReaction { get; }
        bool IsInEvent { get; }
        void SetPosition(float x, float y);
        bool MoveBy(float dx, float dy, bool checkFoot);
        bool MoveToLabel(string label);
        void SetVelocity(float vx, float vy);
        void SetFacing(bool right, bool forceSprite);
        bool PoseIs(string pose);
        void SetPose(string pose);
        void CureHp(int amount);
        void CureMp(int amount);
        int ApplyHpDamage(int amount, bool force);
        int ApplyMpDamage(int amount, bool force);
        void SetMovementControlled(bool on);
    }
}

namespace Client.Main.Objects.Vehicle
{
    /// <summary>A mount a player rides (dark horse, fenrir…), playing its own actions.</summary>
    public class VehicleObject : ModelObject
    {
        public const int Fenrir = 2;

        /// <summary>The action the mount plays for the dark horse's own skill.</summary>
        public int DarkHorseSkillAction => 7;
    }
}

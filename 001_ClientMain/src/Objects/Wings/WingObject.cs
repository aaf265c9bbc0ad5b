namespace Client.Main.Objects.Wings
{
    /// <summary>Wings worn on a player's back.</summary>
    public class WingObject : ModelObject
    {
        public WingObject()
        {
            RenderShadow = false;
        }
    }
}

namespace Client.Main.Scenes
{
    /// <summary>The first scene: the login screen.</summary>
    public class LoginScene : BaseScene
    {
    }
}

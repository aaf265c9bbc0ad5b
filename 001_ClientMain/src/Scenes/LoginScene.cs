using MUnique.OpenMU.Network.Packets;

namespace Client.Main.Scenes
{
    /// <summary>The first scene: the login screen.</summary>
    public class LoginScene : BaseScene
    {
        private bool _handedOn;

        public override void Update(Microsoft.Xna.Framework.GameTime gameTime)
        {
            base.Update(gameTime);

            // Until the login flow exists, hand on to the game with a test character.
            if (Status == GameControlStatus.Ready && !_handedOn)
            {
                _handedOn = true;
                MuGame.ScheduleOnMainThread(() => MuGame.Instance.ChangeScene(
                    new GameScene(("Hero", CharacterClassNumber.DarkKnight, (ushort)1, Array.Empty<byte>()))));
            }
        }
    }
}

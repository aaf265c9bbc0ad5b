using Client.Main.Controls.UI.Ornate;
using Client.Main.Networking;
using Client.Main.Worlds;
using MUnique.OpenMU.Network.Packets;

namespace Client.Main.Scenes
{
    /// <summary>The account's characters: choosing one enters the game with it.</summary>
    public class SelectCharacterScene : BaseScene
    {
        private readonly List<(string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance)> _characters;
        private readonly NetworkManager _network;
        private (string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance) _entering;
        private OrnateMenuWindow _menu;

        public SelectCharacterScene(List<(string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance)> characters, NetworkManager network)
        {
            _characters = characters;
            _network = network;
            World = new LorenciaWorld();
            Controls.Add(World);
            _menu = new OrnateMenuWindow("SELECT CHARACTER", characters
                .Select(c => new OrnateMenuEntry($"{c.Name}  Lv {c.Level}", null, () => Enter(c)))
                .ToList())
            {
                Footer = characters.Count == 0 ? "No characters yet" : "Choose a character",
            };
            Controls.Add(_menu);
            _network.EnteredGame += OnEnteredGame;
        }

        /// <summary>Asks the server to enter the game with the character; the game scene follows its answer.</summary>
        public void Enter((string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance) character)
        {
            _entering = character;
            _menu.Busy = true;
            _ = _network.GetCharacterService().SendSelectCharacterAsync(character.Name);
        }

        private void OnEnteredGame()
            => MuGame.ScheduleOnMainThread(() => MuGame.Instance.ChangeScene(new GameScene(_entering)));

        public override void Dispose()
        {
            _network.EnteredGame -= OnEnteredGame;
            base.Dispose();
        }
    }
}

/*
 * Shows the select world behind the login form and drives the login exchange through the shared
 * network manager. A request from the form connects and sends the login. A successful login reply
 * asks for the character list, and when that list arrives it is copied under the manager's lock
 * and handed to a new character-select scene. Status text and the scene change always go through
 * ScheduleOnMainThread, whichever thread raised the event.
 */
using Client.Main.Controls.UI.Login;
using Client.Main.Networking;
using Client.Main.Worlds;
using Microsoft.Xna.Framework;

namespace Client.Main.Scenes
{
    /// <summary>
    /// The first scene: a 3-D backdrop and the login form. It connects to the server of the
    /// settings file, logs in, and on the character list changes to the character select.
    /// </summary>
    public class LoginScene : BaseScene
    {
        private readonly LoginWindow _form = new();
        private readonly NetworkManager _network = MuGame.Network;

        public LoginScene()
        {
            World = new SelectWorld();
            Controls.Add(World);
            Controls.Add(_form);
            // The form's event handler cannot await, so the login runs as a detached task.
            _form.LoginRequested += (_, login) => _ = LoginAsync(login.Account, login.Password);
            _network.LoginResult += OnLoginResult;
            _network.CharacterListReceived += OnCharacterList;
        }

        public override async Task Load()
        {
            await base.Load();
            _form.FocusAccount();
        }

        private async Task LoginAsync(string account, string password)
        {
            // Empty fields stop here, before any connection is made, and the form stays usable.
            if (account.Length == 0 || password.Length == 0)
            {
                ShowStatus("Enter your account and password.", true);
                return;
            }

            // Busy is cleared only by a failed connect or a failed login result; after a success
            // the scene is replaced instead.
            _form.Busy = true;
            ShowStatus("Connecting...", false);
            if (!await _network.ConnectAsync())
            {
                _form.Busy = false;
                ShowStatus("Cannot connect to the server.", true);
                return;
            }

            await _network.GetCharacterService().SendLoginAsync(account, password);
        }

        private void OnLoginResult(byte result)
        {
            // Result 1 is accepted, 0 is a wrong password, and any other value counts as a
            // refusal.
            if (result == 1)
            {
                ShowStatus("Loading characters...", false);
                _ = _network.GetCharacterService().RequestCharacterListAsync();
                return;
            }

            _form.Busy = false;
            ShowStatus(result == 0 ? "Wrong password." : "The server refused the account.", true);
        }

        private void OnCharacterList()
        {
            List<(string, MUnique.OpenMU.Network.Packets.CharacterClassNumber, ushort, byte[])> characters;
            // The copy is taken under the manager's lock so the next scene gets its own list, not
            // one that can still change underneath it.
            lock (_network.Characters)
                characters = _network.Characters.ToList();
            MuGame.ScheduleOnMainThread(() => MuGame.Instance.ChangeScene(new SelectCharacterScene(characters, _network)));
        }

        private void ShowStatus(string text, bool error) => MuGame.ScheduleOnMainThread(() =>
        {
            _form.Status = text;
            _form.IsError = error;
        });

        public override void Dispose()
        {
            // The network manager comes from MuGame.Network and outlives this scene, so without
            // unsubscribing a disposed scene would still react to later results.
            _network.LoginResult -= OnLoginResult;
            _network.CharacterListReceived -= OnCharacterList;
            base.Dispose();
        }
    }
}

/*
 * Shows the account's characters as player figures on the select world's slots, with a side panel
 * to pick, enter, create or delete. The list passed in is held and mutated in place, and the panel
 * reads it through a lambda, so both always see the same contents. Create and delete answers and
 * the enter answer arrive as network events. Their handlers do their work through
 * ScheduleOnMainThread, and the enter answer replaces this scene with the game scene. At most one
 * creation window and one dialog exist at a time. While either field is set, entering and clicking
 * figures are blocked, and the creation window also blocks deletion.
 */
using Client.Main.Controls;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Controls.UI.SelectCharacter;
using Client.Main.Networking;
using Client.Main.Objects.Player;
using Client.Main.Worlds;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using MUnique.OpenMU.Network.Packets;

namespace Client.Main.Scenes
{
    /// <summary>
    /// The account's characters standing in the select world: selecting one moves the pedestal
    /// glow under it, a double click or Enter enters the game with it; characters are created with
    /// the create dialog and deleted after a confirmation.
    /// </summary>
    public class SelectCharacterScene : BaseScene
    {
        /// <summary>
        /// This is the caller's own list object. A create refills it and a delete removes from it,
        /// always in place.
        /// </summary>
        private readonly List<(string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance)> _characters;
        private readonly NetworkManager _network;
        private readonly SelectWorld _world = new();
        private readonly CharacterSelectPanel _panel;
        /// <summary>
        /// Index-aligned with _characters, so a clicked figure's index is the character's index.
        /// Only as many characters as there are slots get a figure.
        /// </summary>
        private readonly List<PlayerObject> _figures = new();
        /// <summary>
        /// Null while closed. Its presence blocks entering, deletion and world clicks.
        /// </summary>
        private CharacterCreationWindow _creation;
        private PlayerObject _preview;
        /// <summary>
        /// Null while no notice or confirmation is shown. Its presence blocks entering and world
        /// clicks.
        /// </summary>
        private OrnateMenuWindow _dialog;
        /// <summary>
        /// The name confirmed for deletion and awaiting the server's answer. It is null when no
        /// deletion was asked for.
        /// </summary>
        private string _deleting;
        /// <summary>
        /// Set by Enter and never cleared here, so any further Enter is ignored until the server's
        /// answer replaces the scene.
        /// </summary>
        private bool _entering;
        /// <summary>
        /// Kept so OnEnteredGame can build the game scene from the character that was asked for.
        /// </summary>
        private (string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance) _enteringCharacter;

        public SelectCharacterScene(List<(string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance)> characters, NetworkManager network)
        {
            _characters = characters;
            _network = network;
            World = _world;
            Controls.Add(_world);
            // A lambda rather than a copy, so the panel reads the current contents after every
            // create or delete.
            _panel = new CharacterSelectPanel(() => _characters);
            _panel.SelectRequested += (_, index) => Select(index);
            _panel.EnterRequested += (_, _) => EnterSelected();
            _panel.CreateRequested += (_, _) => OpenCreation();
            _panel.DeleteRequested += (_, _) => OpenDeletion();
            Controls.Add(_panel);

            _network.EnteredGame += OnEnteredGame;
            _network.CharacterCreated += OnCharacterCreated;
            _network.CharacterDeleted += OnCharacterDeleted;
        }

        public int SelectedIndex => _panel.Selected;

        public IReadOnlyList<(string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance)> Characters => _characters;

        public override async Task Load()
        {
            await base.Load();
            // Figures are placed before selecting so the glow lands under an existing figure. With
            // no characters, Select does nothing.
            PlaceFigures();
            Select(0);
        }

        /// <summary>One player figure per character, on the world's slots.</summary>
        private void PlaceFigures()
        {
            // Old figures are removed and disposed first, so re-placing after a create or delete
            // leaves no duplicates in the world.
            foreach (var figure in _figures)
            {
                _world.RemoveObject(figure);
                figure.Dispose();
            }

            _figures.Clear();
            // The loop stops at whichever runs out first. For example, 7 characters on 5 slots
            // give 5 figures.
            for (int i = 0; i < _characters.Count && i < SelectWorld.CharacterSlots.Count; i++)
            {
                var (name, characterClass, _, appearance) = _characters[i];
                var figure = new PlayerObject(characterClass, appearance) { Name = name, Position = SelectWorld.CharacterSlots[i] };
                _figures.Add(figure);
                _world.Objects.Add(figure);
            }
        }

        public void Select(int index)
        {
            // With no characters, the panel's selection is left untouched.
            if (_characters.Count == 0)
                return;
            // The index is clamped into range. For example, -1 from a failed FindIndex becomes 0,
            // and 9 with three characters becomes 2.
            _panel.Selected = Math.Clamp(index, 0, _characters.Count - 1);
            if (_world.Glow != null)
                _world.Glow.Position = SelectWorld.CharacterSlots[_panel.Selected];
        }

        private void EnterSelected()
        {
            // Enter does nothing while the creation window or a dialog is open.
            if (_characters.Count > 0 && _creation == null && _dialog == null)
                Enter(_characters[_panel.Selected]);
        }

        /// <summary>Asks the server to enter the game with the character; the game scene follows its answer.</summary>
        public void Enter((string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance) character)
        {
            if (_entering)
                return;
            _entering = true;
            _enteringCharacter = character;
            // The shared character state gets the name and class before the select request is
            // sent.
            var state = _network.GetCharacterState();
            state.Name = character.Name;
            state.Class = character.Class;
            // The answer arrives as the EnteredGame event.
            _ = _network.GetCharacterService().SendSelectCharacterAsync(character.Name);
        }

        private void OnEnteredGame()
            => MuGame.ScheduleOnMainThread(() => MuGame.Instance.ChangeScene(new GameScene(_enteringCharacter)));

        private void OpenCreation()
        {
            // Creation is refused when a window is already open or when every slot holds a
            // character.
            if (_creation != null || _characters.Count >= SelectWorld.CharacterSlots.Count)
                return;

            // Any open notice or confirmation is closed first, so only one overlay is up.
            CloseDialog();
            _creation = new CharacterCreationWindow();
            // The window stays open after sending. Only a CharacterCreated result of 1 closes it,
            // and a refusal shows a notice on top of it.
            _creation.CreateRequested += (_, request) => _ = _network.GetCharacterService().SendCreateCharacterAsync(request.Name, request.Class);
            _creation.CancelRequested += (_, _) => CloseCreation();
            _creation.SelectionChanged += (_, _) => ShowPreview();
            Controls.Add(_creation);
            _creation.FocusName();
            _panel.Visible = false;
            ShowPreview();
        }

        /// <summary>The chosen class stands on the pedestal while the dialog is open.</summary>
        private void ShowPreview()
        {
            if (_preview != null)
            {
                _world.RemoveObject(_preview);
                _preview.Dispose();
            }

            // Relies on _creation being set, which holds because only OpenCreation and the
            // window's SelectionChanged call this. The preview takes slot 0 and is rebuilt on each
            // class change. Every real figure is hidden so none stands in its place.
            _preview = new PlayerObject(_creation.SelectedClass.Class) { Position = SelectWorld.CharacterSlots[0] };
            _world.Objects.Add(_preview);
            foreach (var figure in _figures)
                figure.Hidden = true;
        }

        private void CloseCreation()
        {
            if (_creation == null)
                return;

            Controls.Remove(_creation);
            _creation.Dispose();
            _creation = null;
            if (_preview != null)
            {
                _world.RemoveObject(_preview);
                _preview.Dispose();
                _preview = null;
            }

            // Undoes what OpenCreation and ShowPreview changed: figures visible again and the
            // panel back.
            foreach (var figure in _figures)
                figure.Hidden = false;
            _panel.Visible = true;
        }

        private void OnCharacterCreated(byte result, string name) => MuGame.ScheduleOnMainThread(() =>
        {
            // Result 2 means no free slot; any other value other than 1 is read as a refused name.
            if (result != 1)
            {
                ShowMessage(result == 2 ? "No free character slot." : $"The server refused the name \"{name}\".");
                return;
            }

            lock (_network.Characters)
            {
                // Rebuilt from whatever the network manager's list holds at this moment, under its
                // lock.
                _characters.Clear();
                _characters.AddRange(_network.Characters);
            }

            CloseCreation();
            PlaceFigures();
            // Names are compared exactly. A name that is not found gives -1, which Select clamps
            // to 0.
            Select(_characters.FindIndex(c => c.Name == name));
        });

        private void OpenDeletion()
        {
            // Deletion is not offered during creation. An open dialog is replaced by the
            // confirmation.
            if (_characters.Count == 0 || _creation != null)
                return;

            // The name is captured now, so changing the selection while the dialog is up does not
            // change which character is deleted.
            var name = _characters[_panel.Selected].Name;
            ShowDialog("DELETE CHARACTER", $"Delete {name} for good?", new[]
            {
                new OrnateMenuEntry("Delete", "delete", () =>
                {
                    _deleting = name;
                    // The dialog stays busy until OnCharacterDeleted closes it.
                    _dialog.Busy = true;
                    _ = _network.GetCharacterService().SendDeleteCharacterAsync(name);
                }, Danger: true),
                new OrnateMenuEntry("Cancel", "back", CloseDialog),
            });
        }

        private void OnCharacterDeleted(byte result) => MuGame.ScheduleOnMainThread(() =>
        {
            // The confirmation closes whatever the result.
            CloseDialog();
            // An answer with no deletion asked for here is treated as a refusal too.
            if (result != 1 || _deleting == null)
            {
                ShowMessage("The server refused to delete the character.");
                return;
            }

            // Removed from both lists, because a later create rebuilds this list from the network
            // manager's list.
            _characters.RemoveAll(c => c.Name == _deleting);
            lock (_network.Characters)
                _network.Characters.RemoveAll(c => c.Name == _deleting);
            _deleting = null;
            PlaceFigures();
            // After a deletion the first character is selected. With none left, nothing is
            // selected.
            Select(0);
        });

        private void ShowMessage(string message)
            => ShowDialog("NOTICE", message, new[] { new OrnateMenuEntry("OK", "back", CloseDialog) });

        private void ShowDialog(string title, string info, IReadOnlyList<OrnateMenuEntry> entries)
        {
            CloseDialog();
            _dialog = new OrnateMenuWindow(title, entries) { InfoLine = () => info, ModalDim = 0.5f };
            Controls.Add(_dialog);
        }

        private void CloseDialog()
        {
            if (_dialog == null)
                return;
            Controls.Remove(_dialog);
            _dialog.Dispose();
            _dialog = null;
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            if (Status != GameControlStatus.Ready)
                return;

            var game = MuGame.Instance;
            // Fires only on the frame Enter goes down, so holding it enters once, and only when no
            // control holds focus.
            if (game.Keyboard.IsKeyDown(Keys.Enter) && game.PrevKeyboard.IsKeyUp(Keys.Enter) && FocusControl == null)
                EnterSelected();
            // Escape closes a notice or confirmation but not the creation window.
            if (game.Keyboard.IsKeyDown(Keys.Escape) && game.PrevKeyboard.IsKeyUp(Keys.Escape))
                CloseDialog();

            // A click on a character in the world selects it.
            var mouse = game.UiMouseState;
            // A press edge, ignored under an overlay and over the panel's rectangle.
            if (mouse.LeftButton == ButtonState.Pressed && game.PrevUiMouseState.LeftButton == ButtonState.Released
                && _creation == null && _dialog == null && !_panel.DisplayRectangle.Contains(mouse.Position))
            {
                // The UI mouse position is scaled by UiScaler.Scale before building the pick ray.
                var ray = WalkableWorldControl.PickRay((mouse.Position.ToVector2() * Main.Controls.UI.UiScaler.Scale).ToPoint());
                // The first figure in list order whose box the ray hits wins, not necessarily the
                // nearest one.
                int hit = _figures.FindIndex(f => ray.Intersects(f.BoundingBoxWorld) != null);
                if (hit >= 0)
                    Select(hit);
            }
        }

        /// <summary>
        /// These wrappers let diagnostics drive the private dialog flows.
        /// </summary>
        public void DiagnosticsOpenCreation() => OpenCreation();
        public void DiagnosticsCloseCreation() => CloseCreation();
        public void DiagnosticsOpenDeletion() => OpenDeletion();
        public void DiagnosticsCloseDeletion() => CloseDialog();
        public void DiagnosticsShowMessage() => ShowMessage("This is a message.");

        public override void Dispose()
        {
            // The network manager is shared, so this scene's handlers must be removed before it
            // goes away.
            _network.EnteredGame -= OnEnteredGame;
            _network.CharacterCreated -= OnCharacterCreated;
            _network.CharacterDeleted -= OnCharacterDeleted;
            base.Dispose();
        }
    }
}

using Client.Main.Objects.Effects;
using Client.Main.Objects.Vehicle;
using Client.Main.Objects.Wings;
using Microsoft.Xna.Framework;
using MUnique.OpenMU.Network.Packets;

namespace Client.Main.Objects.Player
{
    /// <summary>What a player looks like: the appearance bytes the server sends, and what they tell.</summary>
    public class PlayerAppearance
    {
        public PlayerAppearance(byte[] data) => RawData = data ?? Array.Empty<byte>();

        public byte[] RawData { get; }

        public AppearanceFormat Format => Enum.IsDefined(typeof(AppearanceFormat), RawData.Length) ? (AppearanceFormat)RawData.Length : AppearanceFormat.Unknown;

        /// <summary>Every worn piece is of one ancient set (the set flag of the extended formats).</summary>
        public bool FullAncientSet => Format != AppearanceFormat.Unknown && RawData.Length > 11 && (RawData[11] & 0x01) != 0;
    }

    /// <summary>
    /// A player character: its class and appearance, the body-part models that follow its
    /// skeleton, the weapons in its hands, its wings and a vehicle it may ride. The appearance's
    /// item bytes say what it wears; worn items glow (item effects) and weapons leave swing trails.
    /// </summary>
    public class PlayerObject : WalkerObject
    {
        private const int RightHandBone = 33, LeftHandBone = 42;
        /// <summary>Where the 25 item bytes start in the appearance: after the class byte and a zero.</summary>
        private const int ItemBytesStart = 2;

        private readonly PlayerWeaponBlur _weaponBlur;
        private float _ancientSetTicks;

        public PlayerObject(CharacterClassNumber characterClass = CharacterClassNumber.DarkKnight, byte[] appearance = null)
        {
            CharacterClass = characterClass;
            Appearance = new PlayerAppearance(appearance);
            BoundingBoxLocal = new BoundingBox(new Vector3(-40, -40, 0), new Vector3(40, 40, 180));

            Helm = AddPart("Helm");
            Armor = AddPart("Armor");
            Pants = AddPart("Pant");
            Gloves = AddPart("Glove");
            Boots = AddPart("Boot");
            Weapon1 = new WeaponObject(RightHandBone);
            Weapon2 = new WeaponObject(LeftHandBone);
            Children.Add(Weapon1);
            Children.Add(Weapon2);
            _weaponBlur = new PlayerWeaponBlur(this);

            // The whole-player item glows: the full ancient set helix and the +15 shine of worn items.
            AddItemEffect(new ItemLinkEffect
            {
                CustomEmitter = e =>
                {
                    ItemLinkEffectEmitter.EmitAncientSet(e, this, ref _ancientSetTicks);
                    ItemLinkEffectEmitter.EmitNextGrade(e, this);
                },
            });
            Equip();
        }

        public string Name { get; set; }
        public CharacterClassNumber CharacterClass { get; set; }
        public PlayerAppearance Appearance { get; private set; }

        public new PlayerAction CurrentAction
        {
            get => (PlayerAction)base.CurrentAction;
            set => base.CurrentAction = (int)value;
        }

        public bool IsDead { get; set; }

        public ModelObject Helm { get; }
        public ModelObject Armor { get; }
        public ModelObject Pants { get; }
        public ModelObject Gloves { get; }
        public ModelObject Boots { get; }
        public WeaponObject Weapon1 { get; }
        public WeaponObject Weapon2 { get; }
        public WingObject Wings { get; private set; }
        public VehicleObject Vehicle { get; set; }

        public bool IsRidingFenrir => Vehicle is { Type: VehicleObject.Fenrir, Hidden: false };
        public bool AncientSetCompleteFromEquipment => Appearance.FullAncientSet;

        /// <summary>Where the last click sent the hero (the move-target marker stands there).</summary>
        public Vector3 MoveTargetPosition { get; set; }

        protected override int IdleAction => (int)(IsDead ? PlayerAction.PlayerDie1 : PlayerAction.StopMale);
        protected override int WalkAction => (int)PlayerAction.WalkMale;

        /// <summary>Changes what the player wears; a loaded player loads the new models.</summary>
        public void SetAppearance(byte[] appearance)
        {
            Appearance = new PlayerAppearance(appearance);
            Equip();
            if (Status == GameControlStatus.Ready)
                _ = ReloadModelsAsync();
        }

        /// <summary>
        /// Puts the appearance's items on: 3 bytes for each hand and each of the five armor parts
        /// (group &lt;&lt; 4 | number &gt;&gt; 8, the number's low byte, level &lt;&lt; 4 | 0x08 excellent | 0x04 ancient),
        /// then 2 for the wings; FF FF is an empty slot.
        /// </summary>
        private void Equip()
        {
            var items = Appearance.RawData.AsSpan(Math.Min(ItemBytesStart, Appearance.RawData.Length));
            EquipSlot(Weapon1, items, 0, g => g <= 6);
            EquipSlot(Weapon2, items, 3, g => g <= 6);
            ModelObject[] armor = { Helm, Armor, Pants, Gloves, Boots };
            for (int i = 0; i < armor.Length; i++)
                EquipSlot(armor[i], items, 6 + i * 3, g => g == 7 + i);

            var (wingGroup, wingIndex) = items.Length >= 23 ? Decode(items[21], items[22]) : (-1, -1);
            if (wingGroup != 12)
            {
                if (Wings != null)
                {
                    Children.Remove(Wings);
                    Wings.Dispose();
                    Wings = null;
                }

                return;
            }

            bool added = Wings == null;
            Wings ??= new WingObject();
            Wings.SetItem(wingGroup, wingIndex, 0);
            if (added)
            {
                Wings.AddItemEffect(new ItemLinkEffect());
                Children.Add(Wings);
            }
        }

        private static (int Group, int Index) Decode(byte first, byte second)
            => first == 0xFF && second == 0xFF ? (-1, -1) : (first >> 4, (first & 0x0F) << 8 | second);

        private static void EquipSlot(ModelObject part, ReadOnlySpan<byte> items, int at, Func<int, bool> allowed)
        {
            var (group, index) = items.Length >= at + 3 ? Decode(items[at], items[at + 1]) : (-1, -1);
            if (group < 0 || !allowed(group))
                group = index = -1;
            byte flags = items.Length >= at + 3 ? items[at + 2] : (byte)0;
            part.SetItem(group, index, flags >> 4, (flags & 0x08) != 0, (flags & 0x04) != 0);
            if (part is WeaponObject)
            {
                // An empty hand holds no model, so no trail or pass takes the last item's look.
                part.Hidden = part.MaterialItemGroup < 0;
                if (part.Hidden)
                    part.Model = null;
                else if (part.ItemEffects.Count == 0)
                    part.AddItemEffect(new ItemLinkEffect());
            }
        }

        public override async Task LoadContent()
        {
            int classIndex = (int)CharacterClass / 4 + 1;
            Model = await Content.BMDLoader.Instance.Prepare("Player/Player.bmd");
            foreach (var part in Children.GetSnapshotArray().OfType<PlayerPart>())
            {
                if (part.ItemModelPath == null)
                    part.Model = await Content.BMDLoader.Instance.Prepare($"Player/{part.Name}Class{classIndex:00}.bmd");
            }

            await base.LoadContent();
        }

        private async Task ReloadModelsAsync()
        {
            await LoadContent();
            foreach (var child in Children.GetSnapshotArray().OfType<ModelObject>())
                await child.LoadContent();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            foreach (var part in Children.GetSnapshotArray().OfType<PlayerPart>())
                part.CurrentAction = base.CurrentAction;
            if (Status == GameControlStatus.Ready)
                _weaponBlur.Update();
        }

        public override void DrawAfter(GameTime gameTime)
        {
            base.DrawAfter(gameTime);
            if (!Visible)
                return;
            _weaponBlur.Initialize(GraphicsDevice);
            _weaponBlur.Draw();
        }

        public override void Dispose()
        {
            _weaponBlur.Clear();
            _weaponBlur.Dispose();
            base.Dispose();
        }

        /// <summary>A bone of the body in world space.</summary>
        public bool TryGetBoneWorldMatrix(int bone, out Matrix matrix)
        {
            var bones = GetBoneTransforms();
            if (bone < 0 || bone >= bones.Length)
            {
                matrix = WorldPosition;
                return false;
            }

            matrix = bones[bone] * WorldPosition;
            return true;
        }

        private PlayerPart AddPart(string name)
        {
            var part = new PlayerPart(name);
            Children.Add(part);
            return part;
        }

        /// <summary>
        /// A body part: a model on the player's own skeleton, playing the player's action; a worn
        /// armor item replaces the class's own part and is drawn with its item passes.
        /// </summary>
        private sealed class PlayerPart : ModelObject
        {
            public PlayerPart(string name) => Name = name;

            public string Name { get; }

            protected override bool IsOverlayOnlyMesh(int mesh) => IsSpecialItemOverlayOnlyMesh(mesh);

            public override void Draw(GameTime gameTime)
            {
                base.Draw(gameTime);
                DrawSpecialItemPasses(gameTime);
            }
        }
    }
}

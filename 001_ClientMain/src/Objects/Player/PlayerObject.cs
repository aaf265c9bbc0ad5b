using Client.Main.Objects.Vehicle;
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
    /// skeleton, the weapons in its hands and a vehicle it may ride.
    /// </summary>
    public class PlayerObject : WalkerObject
    {
        private const int RightHandBone = 33, LeftHandBone = 42;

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
        public VehicleObject Vehicle { get; set; }

        public bool IsRidingFenrir => Vehicle is { Type: VehicleObject.Fenrir, Hidden: false };
        public bool AncientSetCompleteFromEquipment => Appearance.FullAncientSet;

        /// <summary>Where the last click sent the hero (the move-target marker stands there).</summary>
        public Vector3 MoveTargetPosition { get; set; }

        protected override int IdleAction => (int)(IsDead ? PlayerAction.PlayerDie1 : PlayerAction.StopMale);
        protected override int WalkAction => (int)PlayerAction.WalkMale;

        public void SetAppearance(byte[] appearance) => Appearance = new PlayerAppearance(appearance);

        public override async Task LoadContent()
        {
            int classIndex = (int)CharacterClass / 4 + 1;
            Model = await Content.BMDLoader.Instance.Prepare("Player/Player.bmd");
            foreach (var part in Children.GetSnapshotArray().OfType<PlayerPart>())
                part.Model = await Content.BMDLoader.Instance.Prepare($"Player/{part.Name}Class{classIndex:00}.bmd");
            await base.LoadContent();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            foreach (var part in Children.GetSnapshotArray().OfType<PlayerPart>())
                part.CurrentAction = base.CurrentAction;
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

        /// <summary>A body part: a model on the player's own skeleton, playing the player's action.</summary>
        private sealed class PlayerPart : ModelObject
        {
            public PlayerPart(string name) => Name = name;

            public string Name { get; }
        }
    }
}

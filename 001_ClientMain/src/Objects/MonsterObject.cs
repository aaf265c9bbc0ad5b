using Client.Main.Content;

namespace Client.Main.Objects
{
    /// <summary>A monster or NPC of a given type, drawn from its model under Monster/.</summary>
    public class MonsterObject : WalkerObject
    {
        public MonsterObject(int type)
        {
            Type = type;
        }

        public string Name { get; set; }

        /// <summary>Dead: the death action plays and the walker stands still.</summary>
        public bool IsDead => HealthFraction <= 0f;

        /// <summary>The share of health left, 0 to 1, from the server's health packets.</summary>
        public float HealthFraction { get; private set; } = 1f;

        protected override int IdleAction => IsDead ? (int)MonsterActionType.Die : (int)MonsterActionType.Stop1;
        protected override int WalkAction => (int)MonsterActionType.Walk;

        public void UpdateHealthFractions(float healthFraction) => HealthFraction = Math.Clamp(healthFraction, 0f, 1f);

        public override async Task LoadContent()
        {
            Model = await BMDLoader.Instance.Prepare($"Monster/Monster{Type + 1:00}.bmd");
            await base.LoadContent();
        }
    }
}

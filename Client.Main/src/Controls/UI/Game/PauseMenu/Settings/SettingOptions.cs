namespace Client.Main.Controls.UI.Game.PauseMenu.Settings;

/// <summary>
/// One row of the settings window. Options read and write the game state they stand for through
/// their delegates, so a row always shows the current value. <see cref="Key"/> names the option in
/// the saved <c>"Options"</c> section; options without one are not saved.
/// </summary>
internal abstract class SettingOption
{
    protected SettingOption(string key, string label, string description)
    {
        Key = key;
        Label = label;
        Description = description;
    }

    public string Key { get; }
    public string Label { get; }
    public string Description { get; }

    /// <summary>When set and false, the row is greyed and ignores clicks.</summary>
    public Func<bool> IsAvailable { get; init; }

    public bool Available => IsAvailable?.Invoke() ?? true;
}

/// <summary>A section title between rows.</summary>
internal sealed class SettingHeader : SettingOption
{
    public SettingHeader(string label) : base(null, label, null)
    {
    }
}

/// <summary>An On/Off option.</summary>
internal sealed class SettingToggle : SettingOption
{
    private readonly Func<bool> _get;
    private readonly Action<bool> _set;

    public SettingToggle(string key, string label, string description, Func<bool> get, Action<bool> set)
        : base(key, label, description)
    {
        _get = get;
        _set = set;
    }

    /// <summary>Whether a change from the window is saved at once.</summary>
    public bool Persist => Key != null;

    public bool Get() => _get();

    public void Set(bool value) => _set(value);
}

/// <summary>A value between <see cref="Min"/> and <see cref="Max"/> in steps of <see cref="Step"/>.</summary>
internal sealed class SettingSlider : SettingOption
{
    private readonly Func<float> _get;
    private readonly Action<float> _set;
    private readonly Func<float, string> _format;

    public SettingSlider(string key, string label, string description, float min, float max, float step,
        Func<float> get, Action<float> set, Func<float, string> format)
        : base(key, label, description)
    {
        Min = min;
        Max = max;
        Step = step;
        _get = get;
        _set = set;
        _format = format;
    }

    public float Min { get; }
    public float Max { get; }
    public float Step { get; }

    /// <summary>A dragged value is applied only when the mouse is released (for costly changes).</summary>
    public bool ApplyOnRelease { get; init; }

    /// <summary>Whether a change from the window is saved at once.</summary>
    public bool Persist => Key != null;

    public float Get() => _get();

    public void Set(float value) => _set(value);

    /// <summary>
    /// The nearest step inside Min..Max. For example, Min 0.5, Step 0.05: 0.73 gives 0.75.
    /// </summary>
    public float Quantize(float value)
    {
        value = Math.Clamp(value, Min, Max);
        if (Step > 0f)
        {
            value = Min + MathF.Round((value - Min) / Step) * Step;
        }

        return Math.Clamp(value, Min, Max);
    }

    /// <summary>Where the value lies on the track, 0 at Min and 1 at Max.</summary>
    public float Fraction(float value) => Max > Min ? Math.Clamp((value - Min) / (Max - Min), 0f, 1f) : 0f;

    public string Format(float value) => _format?.Invoke(value) ?? value.ToString("0.##");
}

/// <summary>One of a list of labels; a negative index stands for a state no label describes ("Custom").</summary>
internal sealed class SettingChoice : SettingOption
{
    private readonly Func<int> _getIndex;
    private readonly Action<int> _setIndex;

    public SettingChoice(string key, string label, string description, IReadOnlyList<string> choices,
        Func<int> getIndex, Action<int> setIndex)
        : base(key, label, description)
    {
        Choices = choices;
        _getIndex = getIndex;
        _setIndex = setIndex;
    }

    public IReadOnlyList<string> Choices { get; }

    public int GetIndex() => _getIndex();

    public void SetIndex(int index) => _setIndex(index);
}

/// <summary>A tab of the settings window; <see cref="Build"/> makes its rows.</summary>
internal sealed class SettingsCategory
{
    private readonly Func<List<SettingOption>> _build;

    public SettingsCategory(string name, string icon, string subtitle, Func<List<SettingOption>> build)
    {
        Name = name;
        Icon = icon;
        Subtitle = subtitle;
        _build = build;
    }

    public string Name { get; }

    /// <summary>The tab's icon, loaded from <c>Icons/&lt;Icon&gt;</c>.</summary>
    public string Icon { get; }

    public string Subtitle { get; }

    public List<SettingOption> Build() => _build();
}

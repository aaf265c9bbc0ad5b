namespace Client.Main.Elements
{
    // The stress harness imports this namespace; nothing of it is used yet.
    internal static class ElementsNamespace
    {
    }
}

using Client.Main.Controls.UI.Ornate;

namespace Client.Main.Controls.UI.Game.Common;

/// <summary>A modal question or notice over the active scene, built from the ornate menu window.</summary>
public static class RequestDialog
{
    /// <summary>Asks <paramref name="message"/>; the accept or reject button runs its action and closes the dialog.</summary>
    public static void Show(string message, Action onAccept, Action onReject = null, string acceptText = null, string rejectText = null)
    {
        OrnateMenuWindow dialog = null;
        void Close(Action then)
        {
            dialog.Scene?.Controls.Remove(dialog);
            dialog.Dispose();
            then?.Invoke();
        }

        dialog = new OrnateMenuWindow("CONFIRM", new[]
        {
            new OrnateMenuEntry(acceptText ?? "OK", "accept", () => Close(onAccept)),
            new OrnateMenuEntry(rejectText ?? "Cancel", "back", () => Close(onReject)),
        }) { InfoLine = () => message, ModalDim = 0.5f };
        MuGame.Instance.ActiveScene?.Controls.Add(dialog);
    }

    /// <summary>Tells <paramref name="message"/> with one OK button.</summary>
    public static void ShowInfo(string message)
    {
        OrnateMenuWindow dialog = null;
        dialog = new OrnateMenuWindow("NOTICE", new[]
        {
            new OrnateMenuEntry("OK", "accept", () =>
            {
                dialog.Scene?.Controls.Remove(dialog);
                dialog.Dispose();
            }),
        }) { InfoLine = () => message, ModalDim = 0.5f };
        MuGame.Instance.ActiveScene?.Controls.Add(dialog);
    }
}

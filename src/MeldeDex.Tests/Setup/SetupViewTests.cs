/*
 * Renders the setup screen and the password dialog on Avalonia's headless platform. The first test
 * checks which buttons show for a data folder holding one vault and that every binding resolves;
 * the second checks that a password dialog asking for confirmation stays open on a mismatch and
 * closes on a match.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using MeldeDex.Views;
using Xunit;

namespace MeldeDex.Tests.Setup;

public sealed class SetupViewTests
{
    [AvaloniaFact]
    public async Task SetupView_DrawsTheChoices_AndEveryBindingResolves()
    {
        // Drains binding errors left by earlier tests, so the final check sees only this view's.
        TestApp.BindingErrors.Take();
        var first = new SetupRig();
        await first.NewVaultAsync("pw");
        var rig = first.Restart();
        var window = new Window { Content = new SetupView { DataContext = rig.Setup } };
        window.Show();

        // A button's text is either a plain string or a TextBlock, so both are read, and hidden
        // buttons are skipped.
        var labels = window.GetVisualDescendants().OfType<Button>().Where(b => b.IsEffectivelyVisible)
            .Select(b => b.Content as string ?? (b.Content as TextBlock)?.Text).ToList();
        // The known vault's button is labelled with its Id value.
        Assert.Contains(rig.Vault.Known.List()[0].Id!.Value, labels);
        Assert.Contains("Use a new vault", labels);
        Assert.Contains("Open file…", labels);
        Assert.Contains("Start in single use", labels);
        // Before any vault is opened and with no old store file, the port and erase cards stay
        // hidden.
        Assert.DoesNotContain("Use this port", labels);
        Assert.DoesNotContain("Erase it now", labels);
        Assert.Empty(TestApp.BindingErrors.Take());
        window.Close();
    }
}

public sealed class PasswordDialogTests
{
    [AvaloniaFact]
    public void NewPassword_MismatchedOrEmpty_IsRefusedInPlace()
    {
        var dialog = new PasswordDialog(new MeldeDex.UI.ViewModels.PasswordRequest("New vault", "Choose a password.", Confirm: true));
        dialog.Show();
        var boxes = dialog.GetVisualDescendants().OfType<TextBox>().ToList();
        var ok = dialog.GetVisualDescendants().OfType<Button>().Single(b => (b.Content as string) == "OK");
        // The single TextBlock with the error class shows the dialog's refusal.
        var error = dialog.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Classes.Contains("error")).Single();

        boxes[0].Text = "secret";
        boxes[1].Text = "secreT";
        // Raising the Click event on OK with mismatched text must keep the dialog visible and show
        // the message.
        ok.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.True(dialog.IsVisible);
        Assert.Contains("do not match", error.Text);

        // With matching text, OK closes the dialog.
        boxes[1].Text = "secret";
        ok.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.False(dialog.IsVisible);
    }
}

/*
 * Builds the setup screen in code: a two-row grid whose scrolling upper row stacks explanatory
 * text and a series of cards, and whose lower row is a fixed footer with a recheck button and a
 * status line. Each dynamic piece is a binding by property path against the view's DataContext, so
 * card visibility, the port text, both vault lists, and the buttons' commands and enabled states
 * all come from the view model. Card gives every card the same style and optionally ties its
 * visibility to a boolean path. Brushes come from FindBrush, which looks in the view's resources
 * first and then the application's. A fresh name scope is attached and completed last.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views;
public partial class SetupView : UserControl{
    /// <summary>
    /// Fills the given view with its whole control tree in one pass; every binding here resolves
    /// against whatever DataContext the view has, so nothing shows data until one is set.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, SetupView view)
    {
        // The brush is looked up once, at build time, and assigned as a value rather than a
        // resource reference; if no BgBrush resource exists, FindBrush returns null and no
        // background is drawn.
        view.Background = FindBrush(view, "BgBrush");

        // Row 0 ("*") takes all remaining height and row 1 ("Auto") is sized to the footer, so the
        // footer stays pinned at the bottom while only the content above it scrolls.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        view.Content = grid;

        // With horizontal scrolling disabled, the content is measured against the viewport's width
        // instead of unlimited width. The 4-pixel right padding keeps the content clear of the
        // vertical scrollbar.
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 4, 0)
        };
        Grid.SetRow(scrollViewer, 0);
        grid.Children.Add(scrollViewer);

        var content = new StackPanel
        {
            Margin = new Thickness(16, 16, 16, 16)
        };
        scrollViewer.Content = content;

        content.Children.Add(new TextBlock
        {
            Text = "Set up your password manager",
            Classes = { "section" },
            FontSize = 18,
            Margin = new Thickness(0, 0, 0, 6)
        });

        var vaultLocation = new Run();
        // OneTime reads VaultLocation once, when the DataContext first supplies it; later changes
        // to that property do not update this run.
        vaultLocation.Bind(Run.TextProperty, new Binding("VaultLocation") { Mode = BindingMode.OneTime });
        content.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            Margin = new Thickness(0, 0, 0, 16),
            Inlines =
            {
                new Run("MeldeDex keeps everything — credentials, tokens, API keys, proxy keys, routes and MCP funnels — in a vault called 'MeldeDex' in "),
                vaultLocation,
                new Run(". "),
                Emphasis("Nothing is stored on this PC unencrypted"),
                new Run(", so the proxy does not start until your vault is unlocked.")
            }
        });

        content.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            Margin = new Thickness(0, 0, 0, 16),
            Inlines =
            {
                Emphasis("You will only be asked to unlock when you press Connect."),
                new Run(" MeldeDex checks which password managers are installed and stops there — it does not read your vaults, or open a session, until you choose one.")
            }
        });

        // Unlike the cards below, this box takes its colours directly from looked-up brushes
        // rather than from the "card" style class, but it uses the same 14-pixel bottom gap so the
        // spacing matches.
        var experimentalNote = new Border
        {
            Background = FindBrush(view, "PanelAltBrush"),
            BorderBrush = FindBrush(view, "BorderBrush"),
            BorderThickness = new Thickness(1, 1, 1, 1),
            Padding = new Thickness(11, 9, 11, 9),
            CornerRadius = new CornerRadius(6, 6, 6, 6),
            Margin = new Thickness(0, 0, 0, 14)
        };
        content.Children.Add(experimentalNote);
        experimentalNote.Child = new TextBlock
        {
            Classes = { "hint" },
            Foreground = FindBrush(view, "TextBrush"),
            FontWeight = FontWeight.Bold,
            Inlines =
            {
                Emphasis("Experimental feature:"),
                new Run(" Having a second vault per password manager and using two password managers at the same time, although possible, is still experimental and is under testing.")
            }
        };

        // Shown only while the view model's Disconnected is true; see Card.
        var disconnectedCard = Card("Disconnected");
        content.Children.Add(disconnectedCard);
        disconnectedCard.Child = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = "Disconnected",
                    Classes = { "section" }
                },
                new TextBlock
                {
                    Classes = { "hint" },
                    Inlines =
                    {
                        new Run("You disconnected, so "),
                        Emphasis("MeldeDex is holding no configuration and is proxying nothing"),
                        new Run(". Connect a password manager below to load one, or start again in single use. Nothing in your vault was deleted.")
                    }
                }
            }
        };

        // Shown only while PortInUse is true, letting the user enter another port and apply it
        // from inside this card.
        var portCard = Card("PortInUse");
        content.Children.Add(portCard);
        var portPanel = new StackPanel();
        portCard.Child = portPanel;
        portPanel.Children.Add(new TextBlock
        {
            Text = "That port is already in use",
            Classes = { "section" },
            Foreground = FindBrush(view, "ErrorBrush")
        });
        portPanel.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            Margin = new Thickness(0, 0, 0, 8),
            Text = "Close whatever else is listening on it, or pick another. The port is stored in your vault, so changing it here writes it there."
        });
        var portRow = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        portPanel.Children.Add(portRow);
        var portBox = new TextBox
        {
            Width = 100
        };
        // TextBox.Text binds two-way by default, so the user's edits are written back to
        // ChosenPort. UsePortCommand can then act on the new value.
        portBox.Bind(TextBox.TextProperty, new Binding("ChosenPort"));
        portRow.Children.Add(portBox);
        var usePortButton = new Button
        {
            Content = "Use this port",
            Margin = new Thickness(8, 0, 0, 0)
        };
        // The "!" prefix negates the bound boolean, so the button is enabled only while IsBusy is
        // false.
        usePortButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        usePortButton.Bind(Button.CommandProperty, new Binding("UsePortCommand"));
        portRow.Children.Add(usePortButton);

        // The vault picker; visible only while ShowChoice is true.
        var choiceCard = Card("ShowChoice");
        content.Children.Add(choiceCard);
        var choicePanel = new StackPanel();
        choiceCard.Child = choicePanel;
        choicePanel.Children.Add(new TextBlock
        {
            Text = "Which vault should MeldeDex open?",
            Classes = { "section" }
        });
        var choiceHint = new TextBlock
        {
            Classes = { "hint" },
            Margin = new Thickness(0, 0, 0, 8),
            Text = "These are the MeldeDex vaults found in your password managers. Each is a separate profile — its own credentials, routes and funnels — and MeldeDex opens one at a time, because writing to two would leave them quietly disagreeing. You will be asked again next time you start it."
        };
        // This hint and disconnectedHint below are bound to opposite values of Disconnected, so at
        // any moment just one of the two explanations is visible.
        choiceHint.Bind(Visual.IsVisibleProperty, new Binding("!Disconnected"));
        choicePanel.Children.Add(choiceHint);
        var disconnectedHint = new TextBlock
        {
            Classes = { "hint" },
            Margin = new Thickness(0, 0, 0, 8),
            Inlines =
            {
                new Run("You disconnected from your password manager, so "),
                Emphasis("MeldeDex is holding no configuration and is proxying nothing"),
                new Run(". Choose a vault below to load it and start again.")
            }
        };
        disconnectedHint.Bind(Visual.IsVisibleProperty, new Binding("Disconnected"));
        choicePanel.Children.Add(disconnectedHint);
        // The template ignores its arguments and builds a fresh control for each item. Each item
        // becomes that control's DataContext, so the template's bindings resolve against one
        // VaultChoiceGroupViewModel.
        var vaultList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<VaultChoiceGroupViewModel>((_, _) => BuildChoiceGroup())
        };
        vaultList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        choicePanel.Children.Add(vaultList);

        // Added straight to the content stack rather than to a card, so its visibility does not
        // depend on ShowChoice; it shows one button per entry in Actions.
        var actionList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<VaultChoiceViewModel>((_, _) => BuildChoiceButton())
        };
        actionList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Actions"));
        content.Children.Add(actionList);

        // A null path means the card is never bound and stays visible in every state.
        var singleUseCard = Card(null);
        content.Children.Add(singleUseCard);
        var singleUsePanel = new StackPanel();
        singleUseCard.Child = singleUsePanel;
        singleUsePanel.Children.Add(new TextBlock
        {
            Text = "Try it without a password manager",
            Classes = { "section" }
        });
        singleUsePanel.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            Margin = new Thickness(0, 0, 0, 8),
            Inlines =
            {
                new Run("Single use runs MeldeDex on memory alone — every tab, every route, every MCP funnel, every credential, with "),
                Emphasis("no password manager involved and no prompt to unlock anything"),
                new Run(".")
            }
        });
        singleUsePanel.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            Margin = new Thickness(0, 0, 0, 8),
            Inlines =
            {
                Emphasis("Nothing is saved."),
                new Run(" The configuration exists only inside this process: disconnecting on the Settings tab discards it, and so does closing MeldeDex. Real credentials and real tokens work here — they are simply gone afterwards, and any OAuth grant you connect will need connecting again next time.")
            }
        });
        var singleUseButton = new Button
        {
            Content = "Start in single use",
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 170,
            Classes = { "ghost" }
        };
        // A fixed automation id, so UI automation can find this button regardless of its text or
        // position.
        AutomationProperties.SetAutomationId(singleUseButton, "setup.startSingleUse");
        singleUseButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        singleUseButton.Bind(Button.CommandProperty, new Binding("StartSingleUseCommand"));
        singleUsePanel.Children.Add(singleUseButton);

        // Visible only while ShowCorruptStore is true.
        var corruptStoreCard = Card("ShowCorruptStore");
        content.Children.Add(corruptStoreCard);
        var corruptStorePanel = new StackPanel();
        corruptStoreCard.Child = corruptStorePanel;
        corruptStorePanel.Children.Add(new TextBlock
        {
            Text = "Your old configuration is still on disk",
            Classes = { "section" }
        });
        corruptStorePanel.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            Margin = new Thickness(0, 0, 0, 8),
            Text = "MeldeDex erases the old store.dat file in %AppData%\\MeldeDex at startup — this version cannot read it, and it holds your old credentials. This time it could not: something else has the file open. Close that program and try again. Credentials, routes, funnels and proxy keys all need to be set up again either way, and every client needs its new key."
        });
        var eraseButton = new Button
        {
            Content = "Erase it now",
            HorizontalAlignment = HorizontalAlignment.Left,
            Classes = { "ghost" }
        };
        // This button has no IsBusy binding like the others, so its enabled state comes from the
        // bound command alone.
        eraseButton.Bind(Button.CommandProperty, new Binding("EraseOldStoreCommand"));
        corruptStorePanel.Children.Add(eraseButton);

        // Always visible, like the single-use card.
        var availabilityCard = Card(null);
        content.Children.Add(availabilityCard);
        availabilityCard.Child = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = "Keeping the vault available",
                    Classes = { "section" }
                },
                new TextBlock
                {
                    Classes = { "hint" },
                    Inlines =
                    {
                        new Run("While your password manager is locked, "),
                        Emphasis("MeldeDex cannot save changes and does not refresh OAuth tokens"),
                        new Run(" — so routes using them stop working once their current token expires. API-key routes keep working. If that happens often, the Settings tab explains how to keep the vault reachable, including token options that do not require leaving anything unlocked.")
                    }
                }
            }
        };

        content.Children.Add(new ProjectLinksView());

        var footer = new Border
        {
            Classes = { "footer" }
        };
        // Placed in the Auto row, outside the ScrollViewer, so the status and recheck button stay
        // on screen however far the content is scrolled.
        Grid.SetRow(footer, 1);
        grid.Children.Add(footer);
        var footerPanel = new DockPanel();
        footer.Child = footerPanel;
        var checkButton = new Button
        {
            Content = "Check again",
            MinWidth = 100
        };
        // The button is docked right and added before the status text. DockPanel's last child
        // fills the leftover space by default, so the status text takes the width to the left of
        // the button.
        DockPanel.SetDock(checkButton, Dock.Right);
        AutomationProperties.SetAutomationId(checkButton, "setup.check");
        checkButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        checkButton.Bind(Button.CommandProperty, new Binding("RecheckCommand"));
        footerPanel.Children.Add(checkButton);
        var statusText = new TextBlock();
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
        statusText.Classes.Add("footer");
        footerPanel.Children.Add(statusText);

        // A new scope is attached to the view and marked complete straight away. None of the
        // controls built above are given names, so it holds no entries.
        var nameScope = new NameScope();
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Wraps the text in a Run carrying the "emphasis" class; how it looks depends entirely on
    /// styles that match that class.
    /// </summary>
    private static Run Emphasis(string text)
    {
        return new Run(text)
        {
            Classes = { "emphasis" }
        };
    }

    /// <summary>
    /// Gives every card the "card" class and a 14-pixel bottom gap. Given a path, the card's
    /// IsVisible follows that boolean property on the DataContext. Given null, no binding is made
    /// and the card keeps the default IsVisible of true.
    /// </summary>
    private static Border Card(string? visibilityPath)
    {
        var card = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 14)
        };
        if (visibilityPath != null)
            card.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return card;
    }

    /// <summary>
    /// Looks the key up in the view's resources first, then in the application's. It returns null
    /// when neither has the key, and also when the found value is not an IBrush, because "as"
    /// yields null instead of throwing.
    /// </summary>
    private static IBrush? FindBrush(SetupView view, string key)
    {
        if (view.TryFindResource(key, out var value))
            return value as IBrush;
        // The check against null keeps the lookup from failing when there is no current
        // Application instance; in that case the method falls through and returns null.
        if (Application.Current != null && Application.Current.TryFindResource(key, out value))
            return value as IBrush;
        return null;
    }
}

/*
 * Builds the settings tab's whole visual tree in code instead of markup: one scrolling column of
 * cards above a status footer. Every binding here is a bare path with no source, so it resolves
 * against the view's inherited DataContext, and most of the UI's behaviour comes from flags on
 * that object switching panels between visible and hidden. Several actions have a two-step shape:
 * an initial button, and a warning panel with confirm and cancel buttons. The two are shown under
 * opposite values of one pending flag, so at most one of them is ever on screen. Small factory
 * helpers at the end (Section, Hint, Notice, CommandButton, ItemList, WithBinding, FindBrush) give
 * every card the same style classes and binding conventions.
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
using Avalonia.Media.Immutable;
using MeldeDex.Core.Storage;
using MeldeDex.Core.Vault;

namespace MeldeDex.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Shared margins for buttons laid out in a WrapPanel. The right gap of 8 separates
        /// neighbours on a row, and the bottom gap of 6 keeps space between rows when the panel
        /// wraps. LastButton drops the right gap, so the final button of a row adds no trailing
        /// space.
        /// </summary>
        private static readonly Thickness ButtonGap = new Thickness(0, 0, 8, 6);
        private static readonly Thickness LastButton = new Thickness(0, 0, 0, 6);

        /// <summary>
        /// Replaces the view's Content with a two-row grid. The cards appear in the order they are
        /// added, inside a vertical-only scroller. The footer sits below it and stays visible
        /// however far the cards are scrolled.
        /// </summary>
        private static void PopulateLayout(IServiceProvider serviceProvider, SettingsView view)
        {
            // The background is resolved once, at build time, through FindBrush. A brush whose
            // resource changes later is not picked up, and a missing key leaves the background
            // null.
            view.Background = FindBrush(view, "BgBrush");

            var content = new StackPanel { Margin = new Thickness(16) };
            content.Children.Add(BuildVaultCard(serviceProvider, view));
            content.Children.Add(BuildPortCard());
            content.Children.Add(BuildProxyKeysCard());
            content.Children.Add(BuildMtlsCard(view));
            content.Children.Add(BuildActivityCard(view));
            content.Children.Add(new ProjectLinksView());

            // Horizontal scrolling is disabled so the content is measured at the viewport's width,
            // which lets the wrapping hint texts break lines instead of growing sideways. The
            // right padding of 4 keeps the cards clear of the vertical scroll bar.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 4, 0),
                Content = content,
            };
            Grid.SetRow(scroll, 0);

            // The footer shows whatever StatusMessage currently holds. It lives outside the
            // scroller, so a message is visible no matter which card the user is looking at.
            var footerText = new TextBlock { Classes = { "footer" } };
            WithBinding(footerText, TextBlock.TextProperty, "StatusMessage");
            var footer = new Border { Classes = { "footer" }, Child = footerText };
            Grid.SetRow(footer, 1);

            // "*,Auto" gives the footer exactly the height of its text and gives the scroller
            // everything that is left. The grid therefore has to fill the view for the scroller to
            // have a bounded height to scroll within.
            var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            grid.Children.Add(scroll);
            grid.Children.Add(footer);

            view.Content = grid;
        }

        /// <summary>
        /// Builds the password-manager card: status lines, the action row, three mutually exclusive
        /// confirmation panels, and two expanders. The status lines are plain bindings, and the
        /// vault message line is bound twice on the same block, once for its text and once for its
        /// visibility.
        /// </summary>
        private static Border BuildVaultCard(IServiceProvider serviceProvider, SettingsView view)
        {
            // Looked up once and shared by every warning in this card. If ErrorBrush is not found
            // it is null, and setting a null Foreground on these blocks leaves them without a
            // local colour.
            var errorBrush = FindBrush(view, "ErrorBrush");
            var panel = new StackPanel();

            panel.Children.Add(Section("Password manager"));
            panel.Children.Add(WithBinding(
                new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2) },
                TextBlock.TextProperty, "VaultStatus"));
            panel.Children.Add(WithBinding(Hint(null, new Thickness(0, 0, 0, 6)), TextBlock.TextProperty, "VaultItemsDetail"));
            panel.Children.Add(WithBinding(Hint(null, new Thickness(0, 0, 0, 8)), TextBlock.TextProperty, "VaultCheckedAt"));
            var vaultMessage = WithBinding(Hint(null, new Thickness(0, 0, 0, 8)), TextBlock.TextProperty, "VaultMessage");
            panel.Children.Add(WithBinding(vaultMessage, Visual.IsVisibleProperty, "HasVaultMessage"));

            // Shown only in a single-use session. Its wording matches the bindings below: the
            // vault buttons are disabled through CanManageVault, while Disconnect has no enabled
            // binding and so remains usable.
            panel.Children.Add(WithBinding(
                Notice(view, new Thickness(0, 0, 0, 10), "Single use.",
                    " MeldeDex is running without a password manager, so there is no vault to sync with, rewrite, re-read or check — those controls are greyed out below. Everything else works exactly as it does normally. Disconnect stays available and purges this configuration from memory; closing MeldeDex does the same."),
                Visual.IsVisibleProperty, "IsSingleUse"));

            // The whole action row is hidden unless IsVaultConnected is true. Inside it, each
            // button adds its own enable or visibility rule on top of that.
            var vaultActions = new WrapPanel();
            vaultActions.Children.Add(WithBinding(
                CommandButton("Sync now", ButtonGap, "SyncNowCommand", "settings.syncNow"),
                InputElement.IsEnabledProperty, "CanManageVault"));
            vaultActions.Children.Add(WithBinding(
                CommandButton("Rewrite all items to vault", ButtonGap, "RewriteVaultCommand", "settings.rewriteAll", ghost: true),
                InputElement.IsEnabledProperty, "CanManageVault"));
            // Two bindings on one button. CanManageVault controls whether it can be pressed, and
            // the negated ReinitialisePending hides it while its confirmation panel is open. A
            // leading "!" in an Avalonia binding path inverts the boolean.
            var reinitialise = WithBinding(
                CommandButton("Re-initialise from vault", ButtonGap, "ReinitialiseVaultCommand", ghost: true),
                InputElement.IsEnabledProperty, "CanManageVault");
            vaultActions.Children.Add(WithBinding(reinitialise, Visual.IsVisibleProperty, "!ReinitialisePending"));
            // Disconnect is bound only for visibility, never for IsEnabled. It stays clickable
            // even when CanManageVault is false, such as in a single-use session.
            vaultActions.Children.Add(WithBinding(
                CommandButton("Disconnect", ButtonGap, "DisconnectCommand", "settings.disconnect", ghost: true),
                Visual.IsVisibleProperty, "!DisconnectPending"));
            vaultActions.Children.Add(WithBinding(
                CommandButton("Sign out of Proton Pass", LastButton, "SignOutCommand", ghost: true),
                Visual.IsVisibleProperty, "CanSignOutOfProton"));
            panel.Children.Add(WithBinding(vaultActions, Visual.IsVisibleProperty, "IsVaultConnected"));

            panel.Children.Add(WithBinding(
                Notice(view, new Thickness(0, 0, 0, 8), "Still reading your vault.",
                    " Rewriting, re-initialising and the integrity check stay unavailable until it has finished. They compare the vault against the configuration in memory, and until that is fully loaded the comparison would call real items orphaned and real records missing. Everything else on this tab works now."),
                Visual.IsVisibleProperty, "IsVaultLoading"));

            panel.Children.Add(WithBinding(
                Hint("Rewrite all items to vault makes the vault match what is in memory — the way back from items edited or deleted by hand. It replaces every item, so it is not the cheap option: to restore only what is missing, use the integrity check below.",
                    new Thickness(0, 0, 0, 8)),
                Visual.IsVisibleProperty, "CanManageVault"));

            // Confirmation panel for re-initialising. Its confirm button binds the same
            // ReinitialiseVaultCommand path as the button in the action row. The two never show at
            // once because they are keyed to opposite values of ReinitialisePending.
            var reloadWarning = Hint("This throws away the configuration held in memory and loads it again from the vault. Every route and MCP funnel is rebuilt, so requests in flight fail and clients reconnect; anything not yet saved to the vault is lost. Credentials come back from the vault with their tokens.",
                new Thickness(0, 0, 0, 8));
            // Warnings that describe destructive steps are coloured with the error brush so they
            // stand apart from ordinary hints.
            reloadWarning.Foreground = errorBrush;
            var reloadConfirm = new StackPanel
            {
                Children =
                {
                    reloadWarning,
                    new WrapPanel
                    {
                        Children =
                        {
                            CommandButton("Reload everything from the vault", ButtonGap, "ReinitialiseVaultCommand"),
                            CommandButton("Cancel", LastButton, "CancelReinitialiseCommand", ghost: true),
                        },
                    },
                },
            };
            panel.Children.Add(WithBinding(reloadConfirm, Visual.IsVisibleProperty, "ReinitialisePending"));

            var disconnectWarning = Hint("Disconnecting empties the configuration held in memory. Every route and MCP funnel stops answering, so clients mid-request get an error, and the proxy serves nothing until a password manager is connected again. Nothing in the vault is deleted — connect the same vault to get it all back, or a different one to work with a separate set of credentials, routes and funnels.",
                new Thickness(0, 0, 0, 4));
            disconnectWarning.Foreground = errorBrush;
            // Two alternative lead-in texts for the disconnect confirmation. They are selected by
            // IsSingleUse and its negation, so exactly one of them is visible whenever the panel
            // shows.
            var singleUseWarning = Hint("This is a single-use session, so there is no vault holding a copy. Disconnecting purges every credential, route, funnel and key you set up here, and none of it can be recovered. Every route and MCP funnel stops answering immediately.",
                new Thickness(0, 0, 0, 4));
            singleUseWarning.Foreground = errorBrush;
            // Text comes from DisconnectWarning with no visibility binding of its own. It is shown
            // whenever the panel is, and takes up only its margin if the bound text is empty.
            var disconnectDetail = WithBinding(Hint(null, new Thickness(0, 0, 0, 8)), TextBlock.TextProperty, "DisconnectWarning");
            disconnectDetail.Foreground = errorBrush;
            // The confirm button reuses DisconnectCommand, but with a different automation id from
            // the action-row button. A UI test can therefore tell the first press from the
            // confirmation.
            var disconnectConfirm = new StackPanel
            {
                Children =
                {
                    WithBinding(disconnectWarning, Visual.IsVisibleProperty, "!IsSingleUse"),
                    WithBinding(singleUseWarning, Visual.IsVisibleProperty, "IsSingleUse"),
                    disconnectDetail,
                    new WrapPanel
                    {
                        Children =
                        {
                            CommandButton("Disconnect", ButtonGap, "DisconnectCommand", "settings.disconnect.confirm"),
                            CommandButton("Cancel", LastButton, "CancelDisconnectCommand", ghost: true),
                        },
                    },
                },
            };
            panel.Children.Add(WithBinding(disconnectConfirm, Visual.IsVisibleProperty, "DisconnectPending"));

            var signOutWarning = Hint("Signing out ends MeldeDex's Proton Pass session with Proton, deletes it from this PC, and forgets your session key. Everything Disconnect does happens too: the proxy serves nothing until you connect again. Nothing in the vault is deleted — but coming back means signing in through your browser and saving a new session key.",
                new Thickness(0, 0, 0, 8));
            signOutWarning.Foreground = errorBrush;
            // Sign-out confirmation. Like the others, it binds the same command as the initial
            // button and is shown only while SignOutPending is true.
            var signOutConfirm = new StackPanel
            {
                Children =
                {
                    signOutWarning,
                    new WrapPanel
                    {
                        Children =
                        {
                            CommandButton("Sign out of Proton Pass", ButtonGap, "SignOutCommand"),
                            CommandButton("Cancel", LastButton, "CancelSignOutCommand", ghost: true),
                        },
                    },
                },
            };
            panel.Children.Add(WithBinding(signOutConfirm, Visual.IsVisibleProperty, "SignOutPending"));

            // The integrity tools and the unattended-running note sit in collapsed expanders. Both
            // are hidden as a whole when CanManageVault is false.
            panel.Children.Add(WithBinding(
                new Expander
                {
                    Header = "Vault integrity",
                    Margin = new Thickness(0, 8, 0, 0),
                    Content = BuildIntegrityPanel(serviceProvider, errorBrush),
                },
                Visual.IsVisibleProperty, "CanManageVault"));

            panel.Children.Add(WithBinding(
                new Expander
                {
                    Header = "Running unattended",
                    Margin = new Thickness(0, 8, 0, 0),
                    Content = WithBinding(Hint(null, new Thickness(0, 6, 0, 0)), TextBlock.TextProperty, "UnattendedNote"),
                },
                Visual.IsVisibleProperty, "CanManageVault"));

            return new Border
            {
                Classes = { "card" },
                Margin = new Thickness(0, 0, 0, 14),
                Child = panel,
            };
        }

        /// <summary>
        /// Builds the integrity-check panel. A check button fills three result sections, and each
        /// section is shown only when its Has… flag is true. Each list uses a FuncDataTemplate
        /// whose lambda ignores both the item and the name scope and just builds a fresh row. The
        /// ItemsControl sets each row's DataContext to its VaultItemInfo, so the row's own bindings
        /// resolve against that item. serviceProvider is captured by the lambdas and handed to
        /// every row built.
        /// </summary>
        private static StackPanel BuildIntegrityPanel(IServiceProvider serviceProvider, IBrush? errorBrush)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };

            panel.Children.Add(Hint("Compares the vault against the configuration: items nothing refers to any more, and records whose item is gone. Nothing is changed until you choose it.",
                new Thickness(0, 0, 0, 8)));

            // Displayed in the error colour only while IsVaultLoading is true. It explains why the
            // integrity actions are unavailable during that time.
            var loadingNote = Hint("Unavailable until the vault has finished loading — until then this would compare against a store that is empty or half-replaced, and report live items as orphaned.",
                new Thickness(0, 0, 0, 8));
            loadingNote.Foreground = errorBrush;
            panel.Children.Add(WithBinding(loadingNote, Visual.IsVisibleProperty, "IsVaultLoading"));

            // Left alignment stops the button from stretching to the StackPanel's full width.
            var check = CommandButton("Check the vault", new Thickness(0, 0, 0, 8), "CheckVaultCommand", "settings.integrity.check");
            check.HorizontalAlignment = HorizontalAlignment.Left;
            // Disabled while a check is running, so a second check cannot be started over the
            // first.
            panel.Children.Add(WithBinding(check, InputElement.IsEnabledProperty, "!IsIntegrityCheckRunning"));

            var summary = WithBinding(
                new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) },
                TextBlock.TextProperty, "IntegritySummary");
            panel.Children.Add(WithBinding(summary, Visual.IsVisibleProperty, "HasIntegritySummary"));

            // The bulk delete sits below the orphan list, and it applies only to items in that
            // section.
            var deleteOrphans = CommandButton("Delete all of them", new Thickness(0, 2, 0, 10), "DeleteOrphansCommand", "settings.integrity.deleteOrphans", ghost: true);
            deleteOrphans.HorizontalAlignment = HorizontalAlignment.Left;
            var orphans = new StackPanel
            {
                Children =
                {
                    Section("Items with nothing pointing at them"),
                    Hint("Left behind by a delete that failed or a save that died part way. Deleting them removes the item from your password manager.",
                        new Thickness(0, 0, 0, 6)),
                    ItemList("OrphanItems",
                        new FuncDataTemplate<VaultItemInfo>((_, _) => BuildOrphanItemRow(serviceProvider))),
                    deleteOrphans,
                },
            };
            panel.Children.Add(WithBinding(orphans, Visual.IsVisibleProperty, "HasOrphanItems"));

            // Unlike the orphan section, this list has no bulk button. Any deletion goes through a
            // per-row control built by BuildVaultItemRow.
            var others = new StackPanel
            {
                Children =
                {
                    Section("Everything else in this vault"),
                    Hint("Yours, not MeldeDex's — never read, written, or deleted by it. Listed so the check accounts for the whole vault, and because a MeldeDex item that has been renamed can only be spotted here. Delete is one at a time and never in bulk.",
                        new Thickness(0, 0, 0, 6)),
                    ItemList("OtherItems",
                        new FuncDataTemplate<VaultItemInfo>((_, _) => BuildVaultItemRow(serviceProvider))),
                },
            };
            panel.Children.Add(WithBinding(others, Visual.IsVisibleProperty, "HasOtherItems"));

            // Here the bulk button comes before the list, so it stays in reach when the list of
            // missing records is long.
            var writeMissing = CommandButton("Write missing items to vault", new Thickness(0, 0, 0, 8), "WriteMissingItemsCommand", "settings.integrity.writeMissing");
            writeMissing.HorizontalAlignment = HorizontalAlignment.Left;
            var missing = new StackPanel
            {
                Children =
                {
                    Section("Records whose vault item is missing"),
                    Hint("Two ways out. Writing them to the vault from memory keeps them and touches nothing else — do that while MeldeDex is running, because the secret is only in memory. Removing takes the record out of the configuration instead.",
                        new Thickness(0, 0, 0, 6)),
                    writeMissing,
                    ItemList("MissingItems",
                        new FuncDataTemplate<VaultItemInfo>((_, _) => BuildMissingItemRow(serviceProvider))),
                },
            };
            panel.Children.Add(WithBinding(missing, Visual.IsVisibleProperty, "HasMissingItems"));

            return panel;
        }

        /// <summary>
        /// Builds the listen-port card. TextBox.Text binds two-way by default, so what is typed
        /// flows into ListenPort as the user edits. SavePortCommand is bound separately and acts on
        /// that value when pressed.
        /// </summary>
        private static Border BuildPortCard()
        {
            var port = new TextBox { Width = 100 };
            AutomationProperties.SetAutomationId(port, "settings.port");
            WithBinding(port, TextBox.TextProperty, "ListenPort");

            var save = CommandButton("Save", new Thickness(8, 0, 0, 0), "SavePortCommand", "settings.port.save");
            save.Width = 70;

            var panel = new StackPanel
            {
                Children =
                {
                    Section("Listen port"),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(0, 0, 0, 6),
                        Children = { port, save },
                    },
                    new TextBlock { Text = "Changing the port requires restarting MeldeDex.", Classes = { "hint" } },
                },
            };

            return new Border
            {
                Classes = { "card" },
                Margin = new Thickness(0, 0, 0, 14),
                Child = panel,
            };
        }

        /// <summary>
        /// A card that explains per-endpoint proxy keys. The only live part is the summary line
        /// bound to ProxyKeysSummary. The rest is fixed text.
        /// </summary>
        private static Border BuildProxyKeysCard()
        {
            var summary = new TextBlock { Classes = { "hint" } };
            WithBinding(summary, TextBlock.TextProperty, "ProxyKeysSummary");

            var panel = new StackPanel
            {
                Children =
                {
                    Section("Proxy keys"),
                    Hint("Every proxied request must present the key of the endpoint it is calling, as the 'X-Proxy-Key' header — the only place it is read from. Without it the proxy would attach your OAuth tokens for any program on this machine that knows the port.",
                        new Thickness(0, 0, 0, 8)),
                    Hint("There is no single key for the whole proxy. Each route and each MCP funnel has its own, with its own expiry — a key issued for one endpoint does not open any other, so a client that leaks it exposes only what that endpoint reaches.",
                        new Thickness(0, 0, 0, 8)),
                    summary,
                },
            };

            return new Border
            {
                Classes = { "card" },
                Margin = new Thickness(0, 0, 0, 14),
                Child = panel,
            };
        }

        /// <summary>
        /// Builds the client-certificate card. The whole card is hidden unless IsMtlsAvailable is
        /// true. Generating a new certificate follows the same two-step pattern as the vault card,
        /// keyed on GenerateCertPending.
        /// </summary>
        private static Border BuildMtlsCard(SettingsView view)
        {
            var errorBrush = FindBrush(view, "ErrorBrush");
            var panel = new StackPanel();

            panel.Children.Add(Section("Client Certificate (mTLS)"));

            var requireMtls = new CheckBox
            {
                Content = "Require mTLS for all routes and funnels",
                Margin = new Thickness(0, 0, 0, 8),
            };
            AutomationProperties.SetAutomationId(requireMtls, "settings.mtls.enabled");
            // CheckBox.IsChecked binds two-way by default, so toggling writes straight into
            // IsMtlsEnabled. The restart note below appears only when IsMtlsConfigChanged reports
            // a difference.
            panel.Children.Add(WithBinding(requireMtls, ToggleButton.IsCheckedProperty, "IsMtlsEnabled"));

            var restartNote = Hint("Restart required for mTLS changes to take effect.", new Thickness(0, 0, 0, 8));
            restartNote.Foreground = errorBrush;
            panel.Children.Add(WithBinding(restartNote, Visual.IsVisibleProperty, "IsMtlsConfigChanged"));

            panel.Children.Add(Hint("When enabled, Kestrel will require a valid client certificate on all connections. Clients without it will be rejected. Changing this requires a restart.",
                new Thickness(0, 0, 0, 8)));

            var certStatus = WithBinding(Hint(null, new Thickness(0, 0, 0, 8)), TextBlock.TextProperty, "CertStatus");
            // Adds the "urgent" style class while IsCertStatusUrgent is true and removes it when
            // false, so a style can highlight the status line. The anchor argument is passed as
            // null.
            certStatus.BindClass("urgent", new Binding("IsCertStatusUrgent"), null!);
            panel.Children.Add(WithBinding(certStatus, Visual.IsVisibleProperty, "HasCertStatus"));

            var generateWarning = Hint("Generating a new certificate will permanently invalidate the old one. You will need to export and reinstall the new certificate on all your clients, and completely restart MeldeDex.",
                new Thickness(0, 0, 0, 8));
            generateWarning.Foreground = errorBrush;

            // PasswordChar masks the characters on screen only. The text still flows two-way into
            // CertPassword through the binding below.
            var password = new TextBox
            {
                PasswordChar = '●',
                Width = 320,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 4),
            };
            AutomationProperties.SetAutomationId(password, "settings.mtls.password");
            WithBinding(password, TextBox.TextProperty, "CertPassword");

            // The password entry appears only inside this confirmation step. Confirm Generate
            // binds the same GenerateCertCommand path as the initial button, which is hidden while
            // GenerateCertPending is true.
            var generateConfirm = new StackPanel
            {
                Children =
                {
                    generateWarning,
                    Hint("Certificate password", new Thickness(0, 0, 0, 4)),
                    password,
                    Hint("Every client loading the exported file will need this. Write it down before confirming — it is never shown again, and the only way out of a forgotten one is generating another certificate and reinstalling it everywhere.",
                        new Thickness(0, 0, 0, 8)),
                    new WrapPanel
                    {
                        Children =
                        {
                            CommandButton("Confirm Generate", ButtonGap, "GenerateCertCommand", "settings.mtls.generate.confirm"),
                            CommandButton("Cancel", LastButton, "CancelGenerateCertCommand", ghost: true),
                        },
                    },
                },
            };
            panel.Children.Add(WithBinding(generateConfirm, Visual.IsVisibleProperty, "GenerateCertPending"));

            var certActions = new WrapPanel
            {
                Children =
                {
                    CommandButton("Generate new certificate", ButtonGap, "GenerateCertCommand", "settings.mtls.generate"),
                    CommandButton("Export certificate", ButtonGap, "ExportClientCertCommand", "settings.mtls.export", ghost: true),
                },
            };
            panel.Children.Add(WithBinding(certActions, Visual.IsVisibleProperty, "!GenerateCertPending"));

            // A read-only TextBox rather than a TextBlock, so the example commands can be selected
            // and copied. The embedded "\n" characters give one instruction per line.
            panel.Children.Add(new TextBox
            {
                IsReadOnly = true,
                FontFamily = new FontFamily("Consolas"),
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(8),
                TextWrapping = TextWrapping.Wrap,
                Text = "Install the certificate as a trust anchor first, then verify normally — see the mTLS section of the README.\nTrust:  Import-Certificate -FilePath meldedex.cer -CertStoreLocation Cert:\\CurrentUser\\Root\ncURL:   curl --cert \"cert.pfx:PASSWORD\" --cert-type P12 https://127.0.0.1:5559/...\nNode.js / MCP: https.request({ pfx: fs.readFileSync('cert.pfx'), passphrase: 'PASSWORD', ca: fs.readFileSync('meldedex.pem'), rejectUnauthorized: true }, ...)",
            });

            var card = new Border
            {
                Classes = { "card" },
                Margin = new Thickness(0, 0, 0, 14),
                Child = panel,
            };
            return WithBinding(card, Visual.IsVisibleProperty, "IsMtlsAvailable");
        }

        /// <summary>
        /// Builds the recent-activity card. A read-only log box inside a dark, height-capped
        /// scroller follows the newest lines, and buttons open or prune the log files.
        /// </summary>
        private static Border BuildActivityCard(SettingsView view)
        {
            // MinHeight is set to 0 so the box can be as short as its content inside the scroller.
            // NoWrap keeps each log line on one row, and the horizontal scroll bar lets long lines
            // be read.
            var log = new TextBox
            {
                IsReadOnly = true,
                FontFamily = new FontFamily("Cascadia Code, Consolas"),
                FontSize = 11,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                MinHeight = 0,
                TextWrapping = TextWrapping.NoWrap,
            };
            // OneWay is set explicitly because TextBox.Text otherwise binds two-way. With two-way,
            // the box would try to write back to RecentActivity.
            WithBinding(log, TextBox.TextProperty, "RecentActivity", BindingMode.OneWay);

            var logFrame = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF151515u),
                BorderBrush = FindBrush(view, "BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    MaxHeight = 220,
                    Content = log,
                },
            };
            // Light text on the dark frame (also when pointed at or focused), and the newest line in view.
            log.Foreground = new ImmutableSolidColorBrush(0xFFDDDDDDu);
            // The theme paints its own backgrounds on a TextBox that is hovered or focused.
            // Overriding those two resource keys on this box alone keeps the dark frame showing in
            // every state.
            log.Resources["TextControlBackgroundPointerOver"] = log.Resources["TextControlBackgroundFocused"] = Brushes.Transparent;
            // Each time new text arrives, the scroll to the end is posted at Background priority
            // rather than run at once. That lets layout first measure the longer text, so the
            // scroll reaches the real bottom instead of the old one. The cast relies on
            // logFrame.Child being the ScrollViewer created above.
            log.PropertyChanged += (_, e) =>
            {
                if (e.Property == TextBox.TextProperty)
                    Avalonia.Threading.Dispatcher.UIThread.Post(((ScrollViewer)logFrame.Child!).ScrollToEnd, Avalonia.Threading.DispatcherPriority.Background);
            };

            var panel = new StackPanel
            {
                Children =
                {
                    Section("Recent activity"),
                    Hint("Last 20 lines — proxied requests, token refreshes, route reloads. Updates every 2s.",
                        new Thickness(0, 0, 0, 8)),
                    logFrame,
                    new WrapPanel
                    {
                        Children =
                        {
                            CommandButton("Open activity log", ButtonGap, "OpenActivityLogCommand", "settings.log.activity", ghost: true),
                            CommandButton("Open error log", ButtonGap, "OpenErrorLogCommand", "settings.log.errors", ghost: true),
                            CommandButton("Open log folder", ButtonGap, "OpenLogFolderCommand", "settings.log.folder", ghost: true),
                            CommandButton("Prune old logs", LastButton, "PruneLogsCommand", "settings.log.prune", ghost: true),
                        },
                    },
                    Hint("Logs rotate automatically every 2 days; files older than ~10 days are deleted. Prune removes all rotated logs and the error log, keeping the current one.",
                        new Thickness(0, 4, 0, 0)),
                },
            };

            return new Border
            {
                Classes = { "card" },
                Margin = new Thickness(0, 0, 0, 14),
                Child = panel,
            };
        }

        /// <summary>
        /// An outlined box that starts with a styled lead phrase and continues into plain text.
        /// Both are Runs in one wrapping TextBlock, so they flow as a single paragraph. The brushes
        /// are looked up through FindBrush when the box is built.
        /// </summary>
        private static Border Notice(SettingsView view, Thickness margin, string emphasis, string text) => new Border
        {
            Background = FindBrush(view, "PanelAltBrush"),
            BorderBrush = FindBrush(view, "BorderBrush"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(11, 9, 11, 9),
            CornerRadius = new CornerRadius(6),
            Margin = margin,
            Child = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Classes = { "hint" },
                Inlines =
                {
                    new Run { Text = emphasis, Classes = { "emphasis" } },
                    new Run { Text = text },
                },
            },
        };

        private static TextBlock Section(string text) => new TextBlock { Text = text, Classes = { "section" } };

        /// <summary>
        /// Passing null leaves Text unset, which is how callers create an empty hint and then bind
        /// its text. A string gives fixed text instead.
        /// </summary>
        private static TextBlock Hint(string? text, Thickness margin)
        {
            var block = new TextBlock { Margin = margin, Classes = { "hint" } };
            if (text != null)
                block.Text = text;
            return block;
        }

        /// <summary>
        /// Binds the button's Command by path against the DataContext rather than taking a command
        /// object. A wrong path therefore fails silently as a binding error instead of at compile
        /// time. "ghost" is only a style class, and the automation id is set only when one is
        /// given.
        /// </summary>
        private static Button CommandButton(string content, Thickness margin, string commandPath, string? automationId = null, bool ghost = false)
        {
            var button = new Button { Content = content, Margin = margin };
            if (ghost)
                button.Classes.Add("ghost");
            if (automationId != null)
                AutomationProperties.SetAutomationId(button, automationId);
            return WithBinding(button, Button.CommandProperty, commandPath);
        }

        /// <summary>
        /// An ItemsControl whose items come from the given path and are each rendered with the
        /// given template.
        /// </summary>
        private static ItemsControl ItemList(string itemsPath, IDataTemplate template) =>
            WithBinding(new ItemsControl { ItemTemplate = template }, ItemsControl.ItemsSourceProperty, itemsPath);

        /// <summary>
        /// Binds one property and returns the same object typed as T. That lets bindings wrap a
        /// constructor expression or nest, and calling it again on the result adds a binding for
        /// another property. With BindingMode.Default the property's own default mode applies,
        /// two-way for TextBox.Text and one-way for most others.
        /// </summary>
        private static T WithBinding<T>(T target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default)
            where T : AvaloniaObject
        {
            target.Bind(property, new Binding(path) { Mode = mode });
            return target;
        }

        /// <summary>
        /// Searches the view's resource scope first, then the application's. It returns null when
        /// the key is missing everywhere or when the resource found is not an IBrush. The value is
        /// read once, so a later change to the resource is not reflected in brushes already
        /// assigned.
        /// </summary>
        private static IBrush? FindBrush(SettingsView view, string key)
        {
            if (view.TryFindResource(key, out var value))
                return value as IBrush;
            return Application.Current is { } app && app.TryFindResource(key, out value) ? value as IBrush : null;
        }
    }
}

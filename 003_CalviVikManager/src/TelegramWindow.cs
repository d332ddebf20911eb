/*
 * Edits the Telegram notification and remote-control settings held in the notifier's config
 * object, and can connect a bot and send a test message. The constructor reads that config once
 * and builds the form from it. Each event checkbox is kept in one map keyed by event, and each
 * character checkbox is kept in a list. Connect and Test take the token from the field or the
 * saved one, call TelegramApi on the thread pool, and disable both buttons while they run. Connect
 * also pauses the remote control's polling until it finishes. Save checks every field before it
 * writes anything. It then writes into the same config object, stores the token and the config,
 * hands both to the notifier and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Services;

namespace CalviVik.Manager;

/// <summary>
/// The Telegram notification settings: the bot is made by the user through @BotFather, then
/// connected here. One window, without a step-by-step wizard.
/// </summary>
internal sealed class TelegramWindow : Window
{
    /// <summary>
    /// Each pair becomes one checkbox in the top list, shown in this order. The key is only the
    /// label's localization key. The event is where SaveSettings writes the box's state back.
    /// </summary>
    private static readonly (TelegramEvent Event, string Key)[] EventRows =
    [
        (TelegramEvent.Disconnected, "TgOptDisconnected"),
        (TelegramEvent.PlannedClose, "TgOptPlannedClose"),
        (TelegramEvent.Reconnected, "TgOptReconnected"),
        (TelegramEvent.StoppedSelf, "TgOptStoppedSelf"),
        (TelegramEvent.StoppedUser, "TgOptStoppedUser"),
        (TelegramEvent.Death, "TgOptDeath"),
        (TelegramEvent.DeathAutomation, "TgOptDeathAutomation"),
    ];

    /// <summary>
    /// The automations' notices, in three columns, one column per automation.
    /// </summary>
    private static readonly (string Heading, (TelegramEvent Event, string Key)[] Rows)[] AutomationColumns =
    [
        ("TgSectionBoi", new[]
        {
            (TelegramEvent.BoiStarted, "TgOptAutoStarted"),
            (TelegramEvent.BoiRound, "TgOptBoiRound"),
            (TelegramEvent.BoiFinished, "TgOptBoiFinished"),
            (TelegramEvent.BoiStopped, "TgOptAutoStopped"),
            (TelegramEvent.BoiError, "TgOptAutoError"),
            (TelegramEvent.BoiWarning, "TgOptAutoWarning"),
        }),
        ("TgSectionHwt", new[]
        {
            (TelegramEvent.HwtStarted, "TgOptAutoStarted"),
            (TelegramEvent.HwtRound, "TgOptHwtRound"),
            (TelegramEvent.HwtFinished, "TgOptHwtFinished"),
            (TelegramEvent.HwtStopped, "TgOptAutoStopped"),
            (TelegramEvent.HwtError, "TgOptAutoError"),
            (TelegramEvent.HwtWarning, "TgOptAutoWarning"),
        }),
        ("TgSectionStyria", new[]
        {
            (TelegramEvent.StyStarted, "TgOptAutoStarted"),
            (TelegramEvent.StyRound, "TgOptStyRound"),
            (TelegramEvent.StyFinished, "TgOptStyFinished"),
            (TelegramEvent.StyStopped, "TgOptAutoStopped"),
            (TelegramEvent.StyError, "TgOptAutoError"),
            (TelegramEvent.StyWarning, "TgOptAutoWarning"),
        }),
    ];

    /// <summary>
    /// Chat and unique-monster notices, listed after the automation columns in the same
    /// event-to-key form.
    /// </summary>
    private static readonly (TelegramEvent Event, string Key)[] ChatRows =
    [
        (TelegramEvent.ChatPrivate, "TgOptChatPrivate"),
        (TelegramEvent.ChatParty, "TgOptChatParty"),
        (TelegramEvent.ChatGuild, "TgOptChatGuild"),
        (TelegramEvent.ChatUnion, "TgOptChatUnion"),
        (TelegramEvent.ChatGlobal, "TgOptChatGlobal"),
        (TelegramEvent.ChatStall, "TgOptChatStall"),
        (TelegramEvent.UniqueAppeared, "TgOptUniqueAppeared"),
        (TelegramEvent.UniqueKilled, "TgOptUniqueKilled"),
    ];

    /// <summary>
    /// Supplies Config, which is read when the form is built and changed in place on save, as well
    /// as the saved Token and HasToken.
    /// </summary>
    private readonly TelegramNotifier _notifier;
    private readonly CheckBox _enabled;
    private readonly PasswordBox _token;
    private readonly TextBox _chatId;
    private readonly TextBlock _chatTitle;
    private readonly TextBox _cooldown;
    private readonly Button _connect;
    private readonly Button _test;
    /// <summary>
    /// Holds one checkbox per event from all three tables. SaveSettings writes only these keys, so
    /// any other entry in cfg.Events is left as it was.
    /// </summary>
    private readonly Dictionary<TelegramEvent, CheckBox> _events = new();
    /// <summary>
    /// The chat title to save with the ID. Every edit to the chat ID field resets it to null, so a
    /// hand-typed ID is saved with an empty title.
    /// </summary>
    private string? _foundTitle;
    private readonly CheckBox _chatOwn;
    private readonly CheckBox _remote;
    private readonly TextBlock _controller;
    /// <summary>
    /// Starts from the config and is replaced only by a confirmed Connect, which may set it to 0.
    /// It is saved exactly as it stands.
    /// </summary>
    private long _authorizedUserId;
    /// <summary>
    /// Character ID paired with its checkbox, in display order. On save, the IDs of the checked
    /// boxes become cfg.ChatCharacters.
    /// </summary>
    private readonly List<(string Id, CheckBox Box)> _chatCharacters = new();
    /// <summary>
    /// May be null. Every use goes through ?. so the window also works without remote control.
    /// </summary>
    private readonly TelegramRemote? _remoteControl;

    public TelegramWindow(Window owner, TelegramNotifier notifier,
                          IEnumerable<CharacterEntry> characters, TelegramRemote? remoteControl)
    {
        _remoteControl = remoteControl;
        _notifier = notifier;
        // The live config object. The constructor only reads from it here.
        var cfg = notifier.Config;

        Title = Loc.Get("TgTitle");
        Owner = owner;
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        Theme.ApplyTitleBar(this);

        var panel = new StackPanel { Margin = new Thickness(16) };

        _enabled = new CheckBox
        {
            Content = Loc.Get("TgEnable"),
            IsChecked = cfg.Enabled,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        panel.Children.Add(_enabled);

        panel.Children.Add(Hint(Loc.Get("TgTokenHint")));

        // The token field always starts empty, so a saved token is never shown. An empty field
        // later means "keep the saved token" in both CurrentToken and SaveSettings.
        _token = new PasswordBox { Margin = new Thickness(0, 2, 0, 0) };
        panel.Children.Add(Row(Loc.Get("TgToken"), _token));

        // A saved token gets a "saved" hint. A token that exists but cannot be read gets a
        // different hint. With neither, no hint is shown.
        if (notifier.HasToken)
            panel.Children.Add(Hint(Loc.Get("TgTokenSaved")));
        else if (TelegramStore.TokenUnreadable)
            panel.Children.Add(Hint(Loc.Get("TgTokenUnreadable")));

        // A chat ID of 0 means none and is shown as an empty field. SaveSettings turns an empty
        // field back into 0.
        _chatId = new TextBox { Text = cfg.ChatId == 0 ? string.Empty : cfg.ChatId.ToString() };
        _connect = new Button
        {
            Content = Loc.Get("TgConnect"),
            Style = (Style)owner.FindResource("FlatButton"),
            Margin = new Thickness(6, 0, 0, 0)
        };
        _connect.Click += async (_, _) => await ConnectAsync();
        panel.Children.Add(Row(Loc.Get("TgChatId"), _chatId, _connect));

        // The saved title is shown until Connect finds a new one or the ID is edited.
        _foundTitle = cfg.ChatTitle;
        _chatTitle = Hint(string.IsNullOrEmpty(cfg.ChatTitle)
            ? Loc.Get("TgConnectHint")
            : Loc.Format("TgChatIs", cfg.ChatTitle));
        panel.Children.Add(_chatTitle);

        // This also fires when ConnectAsync writes the found ID into the field. That is why
        // ConnectAsync sets the title only after it sets the text.
        _chatId.TextChanged += (_, _) =>
        {
            _foundTitle = null;
            _chatTitle.Text = Loc.Get("TgConnectHint");
        };

        _test = new Button
        {
            Content = Loc.Get("TgTest"),
            Style = (Style)owner.FindResource("FlatButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0)
        };
        _test.Click += async (_, _) => await TestAsync();
        panel.Children.Add(_test);

        _authorizedUserId = cfg.AuthorizedUserId;
        _remote = new CheckBox
        {
            Content = Loc.Get("TgRcEnable"),
            IsChecked = cfg.RemoteControl,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 14, 0, 2)
        };
        panel.Children.Add(_remote);
        // Shows the account saved in the config, or the "no account" text when the ID is 0.
        _controller = Hint(ControllerText(cfg.ControllerId));
        panel.Children.Add(_controller);

        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("TgEvents"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 14, 0, 4)
        });

        foreach (var (evt, key) in EventRows)
        {
            var box = new CheckBox
            {
                Content = Loc.Get(key),
                IsChecked = cfg.IsOn(evt),
                Margin = new Thickness(0, 2, 0, 2)
            };
            // Fills the shared map that SaveSettings walks. An event listed twice would keep only
            // its last box.
            _events[evt] = box;
            panel.Children.Add(box);
        }

        // The rest, one column per automation: three columns, so the list does not run far down.
        var columns = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // Star widths give the three columns equal shares of the width. Only the first column has
        // no left margin.
        for (var i = 0; i < AutomationColumns.Length; i++)
        {
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var (heading, rows) = AutomationColumns[i];
            var column = new StackPanel { Margin = new Thickness(i == 0 ? 0 : 10, 0, 0, 0) };
            column.Children.Add(new TextBlock
            {
                Text = Loc.Get(heading),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            foreach (var (evt, key) in rows)
            {
                var box = new CheckBox
                {
                    // Wrapped, so long items do not widen the column and the window.
                    Content = new TextBlock { Text = Loc.Get(key), TextWrapping = TextWrapping.Wrap },
                    IsChecked = cfg.IsOn(evt),
                    Margin = new Thickness(0, 2, 0, 2)
                };
                _events[evt] = box;
                column.Children.Add(box);
            }

            Grid.SetColumn(column, i);
            columns.Children.Add(column);
        }

        panel.Children.Add(columns);

        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("TgChats"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 14, 0, 4)
        });
        foreach (var (evt, key) in ChatRows)
        {
            var box = new CheckBox
            {
                Content = Loc.Get(key),
                IsChecked = cfg.IsOn(evt),
                Margin = new Thickness(0, 2, 0, 2)
            };
            _events[evt] = box;
            panel.Children.Add(box);
        }

        _chatOwn = new CheckBox
        {
            Content = Loc.Get("TgChatOwn"),
            IsChecked = cfg.ChatOwnMessages,
            Margin = new Thickness(0, 6, 0, 2)
        };
        panel.Children.Add(_chatOwn);

        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("TgChatCharacters"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 4)
        });
        var chatList = new StackPanel();
        // Sorted by server, then by nick, both ignoring case. A box starts checked when its ID is
        // already in cfg.ChatCharacters.
        foreach (var entry in characters.OrderBy(c => c.Server, StringComparer.OrdinalIgnoreCase)
                                        .ThenBy(c => c.Nick, StringComparer.OrdinalIgnoreCase))
        {
            var box = new CheckBox
            {
                Content = string.IsNullOrEmpty(entry.Server) ? entry.Nick : $"{entry.Nick} ({entry.Server})",
                IsChecked = cfg.ChatCharacters.Contains(entry.Id),
                Margin = new Thickness(0, 1, 0, 1)
            };
            _chatCharacters.Add((entry.Id, box));
            chatList.Children.Add(box);
        }

        // The character list can be long: a fixed height with a scroll bar.
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 4, 6, 4)
        };
        border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        border.Child = new ScrollViewer
        {
            Content = chatList,
            MaxHeight = 170,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        panel.Children.Add(border);

        // Free text here. SaveSettings accepts only whole numbers from 0 to 1440.
        _cooldown = new TextBox
        {
            Text = cfg.CooldownMinutes.ToString(),
            Width = 60,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("TgCooldown"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 4)
        });
        panel.Children.Add(_cooldown);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // No handler is attached, so Cancel or Escape closes the window without writing anything
        // to the config or the store.
        var cancel = new Button
        {
            Content = Loc.Get("Cancel"),
            IsCancel = true,
            MinWidth = 90,
            Style = (Style)owner.FindResource("FlatButton"),
            Margin = new Thickness(0, 0, 8, 0)
        };
        var save = new Button
        {
            Content = Loc.Get("Save"),
            IsDefault = true,
            MinWidth = 90,
            Style = (Style)owner.FindResource("PrimaryButton")
        };
        // The window closes only when SaveSettings reaches DialogResult. Any failed check shows a
        // message and leaves the window open with the values as typed.
        save.Click += (_, _) => SaveSettings();
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        panel.Children.Add(buttons);

        // Caps the whole form at 820 high, with a scroll bar beyond that. The width stays fixed at
        // 640.
        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 820
        };
    }

    /// <summary>
    /// 0 means no account. For example, 12345 is shown through TgRcAccount, and 0 through
    /// TgRcNoAccount.
    /// </summary>
    private static string ControllerText(long id) =>
        id != 0 ? Loc.Format("TgRcAccount", id) : Loc.Get("TgRcNoAccount");

    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Opacity = .75,
        Margin = new Thickness(0, 2, 0, 4)
    };

    /// <summary>The label on the left and the field in one row, <paramref name="extra"/> (a button) right of the field.</summary>
    private static DockPanel Row(string label, FrameworkElement field, FrameworkElement? extra = null)
    {
        // The field is added last so that it fills the space between the 90-wide caption on the
        // left and the optional button docked on the right. This relies on the DockPanel's last
        // child filling the remainder.
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 2) };

        var caption = new TextBlock { Text = label, Width = 90, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(caption, Dock.Left);
        row.Children.Add(caption);

        if (extra != null)
        {
            DockPanel.SetDock(extra, Dock.Right);
            row.Children.Add(extra);
        }

        row.Children.Add(field);
        return row;
    }

    /// <summary>
    /// The token in the field, or the saved one when the field is empty. Null, after telling the
    /// user, when there is none or it is malformed.
    /// </summary>
    private string? CurrentToken()
    {
        // The typed token is cleaned first. Only when nothing is left does the saved token take
        // its place, so a typed token always wins.
        var typed = TelegramApi.CleanToken(_token.Password);
        var token = typed.Length > 0 ? typed : _notifier.Token;
        if (string.IsNullOrEmpty(token))
        {
            Dialogs.Message(this, Loc.Get("TgNeedToken"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        if (!TelegramApi.IsValidToken(token))
        {
            Dialogs.Message(this, Loc.Get("TgBadToken"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        return token;
    }

    /// <summary>
    /// Both network buttons are disabled together so Connect and Test cannot overlap. Save and
    /// Cancel stay enabled.
    /// </summary>
    private void Busy(bool busy)
    {
        _connect.IsEnabled = !busy;
        _test.IsEnabled = !busy;
    }

    /// <summary>
    /// Connects the bot: checks the token, finds the chat from the updates and fills in its ID.
    /// The token need not be saved for this.
    /// </summary>
    private async Task ConnectAsync()
    {
        var token = CurrentToken();
        if (token == null)
            return;

        Busy(true);

        // The remote control's background polling must not compete with the getUpdates below.
        _remoteControl?.Suspend();
        // Suspend comes just before the try, and Resume sits in the finally. Every early return
        // below therefore resumes polling and re-enables the buttons.
        try
        {
            // Checks the token and gets the bot's name, which is later used for the t.me link. Any
            // error stops the connect with a message.
            var (name, nameError) = await Task.Run(() => TelegramApi.GetMeAsync(token));
            if (nameError != null)
            {
                Dialogs.Message(this, Loc.Format("TgConnectFailed", TelegramApi.Describe(nameError)),
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Besides the chat, this returns the last update ID read and a user ID. A chatId of 0
            // means no chat was found in the updates.
            var (chatId, title, lastId, remoteUser, chatError) = await Task.Run(() => TelegramApi.FindChatAsync(token));
            if (chatError != null)
            {
                Dialogs.Message(this, Loc.Format("TgConnectFailed", TelegramApi.Describe(chatError)),
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // TelegramRemote's background polling may already have taken the updates; the chat is
            // then taken from what it remembers.
            if (chatId == 0)
            {
                // LastChat is nullable. When remote control is absent, or it remembers nothing,
                // the chat stays 0.
                var last = _remoteControl?.LastChat;
                if (last.HasValue)
                    (chatId, title, remoteUser) = last.Value;
            }

            // No chat from either source, so nothing in the form changes. The user is only told,
            // and may open the bot's page if it has a name.
            if (chatId == 0)
            {
                var open = Dialogs.Message(this, Loc.Format("TgSendStart", name ?? "?"),
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes;
                if (open && !string.IsNullOrEmpty(name))
                {
                    try
                    {
                        // UseShellExecute is needed for a URL to open in the default handler under
                        // .NET.
                        Process.Start(new ProcessStartInfo("https://t.me/" + name) { UseShellExecute = true });
                    }
                    catch (Exception)
                    {
                        // The browser is only a convenience: the hint above works without it.
                    }
                }

                return;
            }

            // Answering No leaves every field untouched and also skips confirming the updates.
            if (Dialogs.Message(this, Loc.Format("TgChatFound", title), MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;

            // Setting the text fires TextChanged, which clears _foundTitle and the title hint. The
            // next two lines must follow it, or the found title would be lost.
            _chatId.Text = chatId.ToString();
            _foundTitle = title;
            _chatTitle.Text = Loc.Format("TgChatIs", title);
            _authorizedUserId = remoteUser;
            // Uses the update's user first, then a positive chat ID, else 0. For example,
            // remoteUser 0 with chatId 12345 shows 12345, while a negative group ID shows no
            // account.
            _controller.Text = ControllerText(remoteUser != 0 ? remoteUser : chatId > 0 ? chatId : 0);

            // The updates read are confirmed, so they do not come again.
            if (lastId > 0)
                await Task.Run(() => TelegramApi.ConfirmUpdatesAsync(token, lastId));
        }
        finally
        {
            Busy(false);
            _remoteControl?.Resume();
        }
    }

    /// <summary>A one-off check: sends a test message with the values now in the fields.</summary>
    private async Task TestAsync()
    {
        var token = CurrentToken();
        if (token == null)
            return;

        // Uses the ID as typed, saved or not. A value that does not parse, or 0, is rejected
        // before any request is sent.
        if (!long.TryParse(_chatId.Text.Trim(), out var chatId) || chatId == 0)
        {
            Dialogs.Message(this, Loc.Get("TgNeedChat"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Busy(true);
        try
        {
            // A local timestamp such as 05.03.2024 14:07:09 makes each test message distinct.
            var text = Loc.Format("TgTestText", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            // A null error means the message was sent.
            var error = (await Task.Run(() => TelegramApi.SendMessageAsync(token, chatId, text))).Error;
            if (error == null)
            {
                Dialogs.Message(this, Loc.Get("TgTestOk"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Dialogs.Message(this, Loc.Format("TgTestFailed", TelegramApi.Describe(error)),
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Busy(false);
        }
    }

    private void SaveSettings()
    {
        // An empty token is allowed here and means the saved one is kept. Only a non-empty token
        // has to pass validation.
        var token = TelegramApi.CleanToken(_token.Password);
        if (token.Length > 0 && !TelegramApi.IsValidToken(token))
        {
            Dialogs.Message(this, Loc.Get("TgBadToken"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        long chatId = 0;
        var chatText = _chatId.Text.Trim();
        // An empty field leaves chatId at 0. Text that does not parse as a long blocks the save.
        if (chatText.Length > 0 && !long.TryParse(chatText, out chatId))
        {
            Dialogs.Message(this, Loc.Get("TgBadChat"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // For example, "30" passes. "-1", "1441" and "abc" are all rejected.
        if (!int.TryParse(_cooldown.Text.Trim(), out var cooldown) || cooldown < 0 || cooldown > 1440)
        {
            Dialogs.Message(this, Loc.Get("TgBadCooldown"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var enabled = _enabled.IsChecked ?? false;
        // && binds before ||, so this reads as: no typed and no saved token, or no chat. Either
        // one blocks enabling.
        if (enabled && (token.Length == 0 && !_notifier.HasToken || chatId == 0))
        {
            Dialogs.Message(this, Loc.Get("TgMissing"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var remote = _remote.IsChecked ?? false;
        // Remote control needs a token and a controller. The controller is either the authorized
        // user, or a positive chat ID when no user is known.
        if (remote && (token.Length == 0 && !_notifier.HasToken || (_authorizedUserId == 0 && chatId <= 0)))
        {
            Dialogs.Message(this, Loc.Get("TgRcNeedAccount"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Every check has passed, so the config object is now changed in place before anything is
        // written to storage.
        var cfg = _notifier.Config;
        cfg.Enabled = enabled;
        cfg.RemoteControl = remote;
        cfg.AuthorizedUserId = _authorizedUserId;
        cfg.ChatId = chatId;
        // The title is kept only with a non-zero chat. A missing title becomes an empty string.
        cfg.ChatTitle = chatId != 0 ? (_foundTitle ?? string.Empty) : string.Empty;
        cfg.CooldownMinutes = cooldown;
        foreach (var (key, box) in _events)
            cfg.Events[key] = box.IsChecked ?? false;
        cfg.ChatOwnMessages = _chatOwn.IsChecked ?? false;
        // Only checked characters are kept, in display order.
        cfg.ChatCharacters = _chatCharacters.Where(c => c.Box.IsChecked ?? false).Select(c => c.Id).ToList();

        // A token is stored only when one was typed. SaveToken returning false stops the save with
        // an error.
        if (token.Length > 0 && !TelegramStore.SaveToken(token))
        {
            Dialogs.Message(this, Loc.Get("TgTokenSaveFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Only IO and access errors are caught and shown. Any other exception passes through this
        // handler.
        try
        {
            TelegramStore.Save(cfg);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            Dialogs.Message(this, e.Message, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // null tells the notifier that no new token was typed.
        _notifier.Apply(cfg, token.Length > 0 ? token : null);
        // Setting DialogResult closes the dialog and reports success to the owner.
        DialogResult = true;
    }
}

/*
 * Lets the user list, add, edit and delete saved commands through the API client, showing them in
 * a list bound to an observable collection. One form serves both adding and editing: _editingId
 * holds the id of the row being edited, or null for a new command, and ResetForm returns the form
 * to add mode. After each successful change the full list is reloaded from the server rather than
 * patched locally. API errors appear as message boxes and leave the form as it was.
 */
using System.Collections.ObjectModel;
using System.Windows;

using Evvibex.Host.Api;
using Evvibex.Host.Native;

namespace Evvibex.Host.Views;

public partial class ManageSavedCommandsWindow : Window
{
    private readonly EvvibexApiClient _api;
    /// <summary>
    /// Bound as ItemsSource in the constructor, so Clear and Add on it update the list on screen.
    /// </summary>
    private readonly ObservableCollection<SavedCommandDto> _commands = [];
    /// <summary>
    /// When non-null, Submit_Click updates this id instead of creating a new command.
    /// </summary>
    private Guid? _editingId;

    public ManageSavedCommandsWindow(EvvibexApiClient api)
    {
        InitializeComponent();
        DwmMica.ApplyDarkTitleBar(this);
        _api = api;
        CommandsList.ItemsSource = _commands;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            var list = await _api.ListSavedCommandsAsync();
            // Cleared only after the fetch succeeds, so a failed load keeps the rows already
            // shown.
            _commands.Clear();
            foreach (var c in list)
                _commands.Add(c);
        }
        catch (EvvibexApiException ex)
        {
            MessageBox.Show(this, "Couldn't load saved commands: " + ex.Message, "Evvibex Terminal Host",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void EditRow_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their command as DataContext; any other sender is ignored.
        if (sender is not FrameworkElement fe || fe.DataContext is not SavedCommandDto cmd)
            return;

        _editingId = cmd.Id;
        LabelBox.Text = cmd.Label;
        CommandTextBox.Text = cmd.CommandText;
        FormTitle.Text = "Edit saved command";
        SubmitBtn.Content = "Save";
        CancelEditBtn.Visibility = Visibility.Visible;
        LabelBox.Focus();
    }

    private void CancelEdit_Click(object sender, RoutedEventArgs e)
    {
        ResetForm();
    }

    private void ResetForm()
    {
        _editingId = null;
        LabelBox.Clear();
        CommandTextBox.Clear();
        FormTitle.Text = "Add a saved command";
        SubmitBtn.Content = "Add";
        CancelEditBtn.Visibility = Visibility.Collapsed;
    }

    private async void DeleteRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not SavedCommandDto cmd)
            return;

        var confirm = MessageBox.Show(this, $"Delete \"{cmd.Label}\"?", "Evvibex Terminal Host",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
            return;

        try
        {
            await _api.DeleteSavedCommandAsync(cmd.Id);
            // If the deleted command is the one being edited, the form goes back to add mode so a
            // later Save cannot target the removed id.
            if (_editingId == cmd.Id)
                ResetForm();
            await RefreshAsync();
        }
        catch (EvvibexApiException ex)
        {
            MessageBox.Show(this, "Couldn't delete: " + ex.Message, "Evvibex Terminal Host",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        var label = LabelBox.Text.Trim();
        // Command text is sent untrimmed so its whitespace is kept; only the emptiness check trims
        // it.
        var commandText = CommandTextBox.Text;

        if (label.Length == 0 || commandText.Trim().Length == 0)
        {
            MessageBox.Show(this, "Label and command text are both required.", "Evvibex Terminal Host",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            if (_editingId is { } id)
                await _api.UpdateSavedCommandAsync(id, label, commandText);
            else
                await _api.CreateSavedCommandAsync(label, commandText);

            // Reached only after the API call succeeds, so a failed save keeps the user's input in
            // the form.
            ResetForm();
            await RefreshAsync();
        }
        catch (EvvibexApiException ex)
        {
            MessageBox.Show(this, "Couldn't save: " + ex.Message, "Evvibex Terminal Host",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

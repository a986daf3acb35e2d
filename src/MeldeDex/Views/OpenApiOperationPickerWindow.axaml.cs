using System;
using Avalonia.Controls;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Views {

    /// <summary>
    /// The operation picker. Every operation of an OpenAPI document is a row; the user ticks the
    /// ones to import, searches the list by method / path / operation ID / summary / tag, and
    /// groups it.
    /// </summary>
    /// <remarks>
    /// Closes through the view model's <see cref="OpenApiOperationPickerViewModel.CloseRequested"/>
    /// rather than handling the buttons itself.
    /// </remarks>
    public partial class OpenApiOperationPickerWindow : Window {
        /// <summary>
        /// Whether the view model closed the window with a confirmation.
        /// </summary>
        public bool Confirmed { get; private set; }

        /// <summary>
        /// Avalonia will use this constructor.
        /// </summary>
        public OpenApiOperationPickerWindow() {
            InitializeComponent();
            // Runs on every Opened event, and only on Windows; other platforms keep their own
            // title bar.
            Opened += (_, _) => {
                if (OperatingSystem.IsWindows()) {
                    MeldeDex.Platform.WindowHelper.ApplyDarkTitleBar(this);
                }
            };
        }

        /// <summary>
        /// Bind to a view model that already holds the loaded operations.
        /// </summary>
        public OpenApiOperationPickerWindow(OpenApiOperationPickerViewModel viewModel) : this() {
            // Assigned after InitializeComponent has run through this(), so the XAML bindings
            // resolve against this view model.
            DataContext = viewModel;
            viewModel.CloseRequested += confirmed => {
                // Set before Close so that anyone reading Confirmed once the window has closed
                // sees the view model's answer.
                Confirmed = confirmed;
                Close();
            };
        }
    }
}

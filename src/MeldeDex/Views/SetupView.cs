namespace MeldeDex.Views
{
    using global::System;
    using global::System.Diagnostics;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Controls;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia;
    /// <summary>
    /// The Setup screen; PopulateLayout builds it in code.
    /// </summary>
    public partial class SetupView : UserControl
    {
        public SetupView()
        {
            this.InitializeComponent();
        }

      public void InitializeComponent(bool loadXaml = true)
      {
        if (loadXaml)
        {
          PopulateLayout(null!, this);
        }
      }
    }
}

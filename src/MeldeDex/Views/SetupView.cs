namespace MeldeDex.Views
{
    using global::System;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Diagnostics;
    using global::System.CodeDom.Compiler;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Controls;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia;
    /// <summary>
    /// A class that constructs a user interface from a .xaml file
    /// </summary>
    public partial class SetupView : UserControl
    {
        public SetupView()
        {
            this.InitializeComponent();
        }

      [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.5.0")]
      [ExcludeFromCodeCoverage]
      public void InitializeComponent(bool loadXaml = true)
      {
        if (loadXaml)
        {
          PopulateLayout(null!, this);
        }
      }
    }
}

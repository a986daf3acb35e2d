namespace MeldeDex.Views
{
    using Avalonia.Controls;
    /// <summary>
    /// The Setup screen; PopulateLayout builds it in code.
    /// </summary>
    public partial class SetupView : UserControl
    {
        public SetupView()
        {
            this.InitializeComponent();
        }

      /// <summary>
      /// With loadXaml false, nothing is built and the view stays empty.
      /// </summary>
      public void InitializeComponent(bool loadXaml = true)
      {
        if (loadXaml)
        {
          PopulateLayout(null!, this);
        }
      }
    }
}

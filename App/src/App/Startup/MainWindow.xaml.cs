namespace App.Startup
{
   using App.Update;
   using System;
   using System.Windows;

   /// <summary>The updater's window: shows the updater's status and progress, and starts it once shown.</summary>
   public partial class MainWindow : Window
   {
      readonly Updater _updater = new Updater();

      public MainWindow()
      {
         InitializeComponent();
         DataContext = _updater;
      }

      protected override void OnContentRendered(EventArgs e)
      {
         base.OnContentRendered(e);
         _updater.BeginRun(this);
      }
   }
}

/*
 * Returns true when the current WPF application object is not a MainApplication, including when
 * there is none.
 */
namespace App.Startup
{
   using System.Windows;

   internal static class ApplicationCheck
   {
      public static bool IsNotMainApplication()
      {
         return !(GetCurrentApplication() is MainApplication);
      }

      internal static object GetCurrentApplication()
      {
         return Application.Current;
      }
   }
}

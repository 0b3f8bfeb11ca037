/*
 * Base user control whose load and unload handlers wrap subclass logic, so any exception is
 * reported through ModuleExceptionHandler instead of propagating into WPF. Each control's XAML
 * attaches OnLoaded and OnUnload to the Loaded and Unloaded events of its root element.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Autodesk.Map.IM.RibbonItems
{
    public abstract class IndustryModelUserControl : UserControl
    {
        protected abstract void OnIndustryModelControlLoaded(object sender, RoutedEventArgs e);
        protected void OnLoaded(object sender, RoutedEventArgs e)
        {

            try
            {
                OnIndustryModelControlLoaded(sender, e);
            }
            catch (System.Exception ex)
            {
                // Reports the error synchronously and swallows it, so loading continues.
                ModuleExceptionHandler.HandleException(ex);
            }
        }

        protected abstract void OnIndustryModelControlUnload(object sender, RoutedEventArgs e);
        protected void OnUnload(object sender, RoutedEventArgs e)
        {
            try
            {
                OnIndustryModelControlUnload(sender, e);
            }
            catch (System.Exception ex)
            {
                // Same reporting for unload failures; the exception does not propagate.
                ModuleExceptionHandler.HandleException(ex);
            }
        }
    }
}

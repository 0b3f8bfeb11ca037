/*
 * Singleton ribbon item that holds the enabled flags shared by the storm/sanitary analysis buttons
 * and the survey buttons. Setters raise PropertyChanged only when a flag actually changes, so
 * bound controls refresh once per real change.
 */
using System;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Windows;

namespace Autodesk.Map.IM.RibbonItems
{
    [CLSCompliant(false)]
    public class RibbonCommandButtonController : RibbonItem
    {
        /// <summary>
        /// Created on the first read of Instance and kept thereafter, because nothing resets it.
        /// </summary>
        private static RibbonCommandButtonController instance;
        private bool isSSACommandButtonEnabled;
        private bool isSurveyCommandButtonEnabled;
        
        public static RibbonCommandButtonController Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new RibbonCommandButtonController();
                }

                return instance;
            }
        }
        
        /// <summary>
        /// Private, so Instance is the only way to get a controller.
        /// </summary>
        private RibbonCommandButtonController()
        {

        }

        public bool IsSSACommandButtonEnabled
        {
            get { return this.isSSACommandButtonEnabled; }
            set
            {
                // A repeated assignment returns early and raises no change notification.
                if (value == this.isSSACommandButtonEnabled)
                {
                    return;
                }

                this.isSSACommandButtonEnabled = value;
                // The notified name must match the property name exactly, or bindings to it will
                // not refresh.
                this.NotifyPropertyChanged("IsSSACommandButtonEnabled");
            }
        }

        public bool IsSurveyCommandButtonEnabled
        {
            get { return this.isSurveyCommandButtonEnabled; }
            set
            {
                if (value == this.isSurveyCommandButtonEnabled)
                {
                    return;
                }

                this.isSurveyCommandButtonEnabled = value;
                this.NotifyPropertyChanged("IsSurveyCommandButtonEnabled");
            }
        }
    }
}

/*
 * Builds a ribbon tool tip from a title, content and command name. It then adds expanded content
 * and a help topic taken from a shared XAML dictionary of command tool tips, when the given key is
 * found there. The result is always assigned, so a missing key still leaves a basic tool tip.
 */
using System;
using System.Windows;
using Autodesk.Windows;

namespace Autodesk.Map.IM.RibbonItems
{
    static class RibbonItemHelper
    {
        /// <summary>
        /// set RibbonToolTip
        /// </summary>
        /// <param name="ribbonItem"></param>
        /// <param name="title"></param>
        /// <param name="content"></param>
        /// <param name="commandToolTipsKey"></param>
        public static void SetRibbonToolTip(this RibbonItem ribbonItem, String title, String content, String commandToolTipsKey, String helpTopic,string commandName)
        {
            RibbonToolTip objToolTip = new RibbonToolTip();
            objToolTip.Title = title;
            objToolTip.Content = content;
            objToolTip.Command = commandName;
            Uri resourceBaseUrl = new System.Uri("/Autodesk.Map.IM.VerticalToolTips;component/CommandToolTips.xaml", UriKind.Relative);
            // The dictionary is loaded again on every call, with no caching.
            ResourceDictionary commandToolTipsDictionary = System.Windows.Application.LoadComponent(resourceBaseUrl) as ResourceDictionary;
            if (commandToolTipsDictionary != null)
            {
                RibbonToolTip commandToolTips = commandToolTipsDictionary[commandToolTipsKey] as RibbonToolTip;
                // A missing or non-tool-tip entry leaves the tip without expanded content or a
                // help topic.
                if (commandToolTips != null)
                {
                    objToolTip.ExpandedContent = commandToolTips.ExpandedContent;
                    objToolTip.HelpTopic = helpTopic;
                }
            }
            ribbonItem.ToolTip = objToolTip;
        }

    }
}

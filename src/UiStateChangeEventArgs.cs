/*
 * Event data for the service's StateChanged: the StateChangeEvent id plus the original sender and
 * event arguments that caused it. A null sender throws ArgumentNullException, while the inner
 * arguments may be null.
 */
using System;

namespace Autodesk.Map.IM.RibbonItems
{
	public class UiStateChangeEventArgs : EventArgs
	{
		private readonly StateChangeEvent id;
		private readonly EventArgs innerEventArgs;
		private readonly object innerSender;

		public UiStateChangeEventArgs(StateChangeEvent id, object innerSender, EventArgs innerEventArgs)
		{
			if (innerSender == null)
			{
				throw new ArgumentNullException("innerSender");
			}

			this.innerSender = innerSender;
			this.innerEventArgs = innerEventArgs;
			this.id = id;
		}

		public StateChangeEvent Id
		{
			get
			{
				return id;
			}
		}

		public EventArgs InnerEventArgs
		{
			get
			{
				return innerEventArgs;
			}
		}

		public object InnerSender
		{
			get
			{
				return innerSender;
			}
		}
	}
}

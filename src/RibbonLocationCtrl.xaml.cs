/*
 * Fills a ribbon combo box with the active document's location definitions and keeps its selection
 * in two-way sync with the shared RibbonSourceUIService. The default location comes first and the
 * rest are sorted by name. Loading subscribes to the service's StateChanged and builds the list;
 * unloading removes that handler and every per-location Updated handler. Workspace, document and
 * location add/remove events rebuild the list, while LocationChanged only moves the selection. A
 * user pick writes SelectedLocation back through the service, guarded by savingLocationActive so
 * the echoed LocationChanged does not re-run the pre-selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Map.IM.Data.Doc;
using Autodesk.Map.IM.Data.MetaData;

namespace Autodesk.Map.IM.RibbonItems
{
	public partial class RibbonLocationCtrl : IndustryModelUserControl
	{
		private readonly RibbonSourceUIService m_uiServices;
		/// <summary>
		/// True only while OnComboboxSelectionChanged is writing a pick to the service; during that
		/// time OnUIStateChanged ignores LocationChanged.
		/// </summary>
		private bool savingLocationActive;
		/// <summary>
		/// The definitions that carry OnLocationDefUpdated, kept so the handler is removed from
		/// them even after the active document or its connection has changed.
		/// </summary>
		private readonly List<LocationDef> m_subscribedLocationDefs = new List<LocationDef>();

		public RibbonLocationCtrl()
		{
			InitializeComponent();
			m_uiServices = RibbonSourceUIService.Instance;
		}

		public LocationDef DefaultLocationDef
		{
			get
			{
				if (m_uiServices.ActiveDocument != null && m_uiServices.ActiveDocument.Connection != null)
				{
					return m_uiServices.ActiveDocument.Connection.LocationDefs.DefaultLocationDef;
				}
				return null;
			}
		}

		/// <summary>
		/// Rebuilds the list from scratch. Updated handlers are removed before the loop adds them
		/// again, so each LocationDef carries at most one OnLocationDefUpdated handler however
		/// often this runs. The default item is inserted first and unsorted, which is why
		/// PreSelectLocation falls back to index 0.
		/// </summary>
		private void AddLocationDefinitions()
		{
			if (m_uiServices.ActiveDocument != null && m_uiServices.ActiveDocument.Connection != null && m_uiServices.ActiveDocument.Connection.LocationDefs != null)
			{
				cmbLocation.Items.Clear();
				RemoveLocationDefUpdatedEvents();
				//add default item to the location list
				var defaultComboboxItem = new ComboBoxItem {Content = DefaultLocationDef};
				cmbLocation.Items.Add(defaultComboboxItem);
				List<LocationDef> locationDefs = new List<LocationDef>();
				locationDefs.AddRange(m_uiServices.ActiveDocument.Connection.LocationDefs);
				// Sorting by name
				locationDefs.Sort(new RepresentationNameComparer());
				foreach (var locDef in locationDefs)
				{
					var item = new ComboBoxItem {Content = locDef};
					locDef.Updated += OnLocationDefUpdated;
					m_subscribedLocationDefs.Add(locDef);
					cmbLocation.Items.Add(item);
				}
				PreSelectLocation();
			}
		}

		private void RemoveLocationDefUpdatedEvents()
		{
			foreach (LocationDef locDef in m_subscribedLocationDefs)
			{
				locDef.Updated -= OnLocationDefUpdated;	
			}
			m_subscribedLocationDefs.Clear();
		}

		/// <summary>
		/// Matches by reference against each item's Content. If the service's location is found and
		/// is not already selected, that item is selected; if it is already selected, nothing
		/// changes; if it is not found, or there is no location or document, index 0, the default
		/// item, is chosen. Changing the selection raises OnComboboxSelectionChanged, which writes
		/// the choice back to the service.
		/// </summary>
		private void PreSelectLocation()
		{
			LocationDef location = m_uiServices.SelectedLocation;
			if (location != null && m_uiServices.ActiveDocument != null)
			{
				ComboBoxItem toSelect = null;
				foreach (ComboBoxItem item in cmbLocation.Items)
				{
					if (location == item.Content)
					{
						toSelect = item;
						break;
					}
				}
				if (toSelect != null && toSelect != cmbLocation.SelectedItem)
				{
					cmbLocation.SelectedItem = toSelect;
				}
				else if (toSelect == null)
				{
					cmbLocation.SelectedIndex = 0;	
				}
			}
			else // no selected location or no active document
			{
				cmbLocation.SelectedIndex = 0;
			}
		}

		protected override void OnIndustryModelControlUnload(object sender, RoutedEventArgs e)
		{
			m_uiServices.StateChanged -= OnUIStateChanged;
			RemoveLocationDefUpdatedEvents();
		}

		protected override void OnIndustryModelControlLoaded(object sender, RoutedEventArgs e)
		{
			m_uiServices.StateChanged += OnUIStateChanged;
			AddLocationDefinitions();
		}

		private void OnUIStateChanged(object sender, UiStateChangeEventArgs ea)
		{
			switch (ea.Id)
			{
				case StateChangeEvent.ActiveDocumentChanged:
				case StateChangeEvent.WorkspaceOpened:
				case StateChangeEvent.WorkspaceRefreshed:
				case StateChangeEvent.LocationAdded:
				case StateChangeEvent.LocationRemoved:
					AddLocationDefinitions();
					break;
				case StateChangeEvent.WorkspaceClosed:
					cmbLocation.Items.Clear();
					break;
				case StateChangeEvent.LocationChanged:
				{
					// Skipped while this control is itself writing the location, so the change it
					// caused is not applied a second time.
					if(!savingLocationActive && m_uiServices.ActiveDocument != null)
					{
						PreSelectLocation();
					}
					break;
				}
			}
		}

		private void OnComboboxSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Clearing Items raises SelectionChanged with no added items; this check keeps that
			// from writing anything to the service.
			if (e.AddedItems.Count > 0)
			{
				ComboBoxItem newValue = e.AddedItems[0] as ComboBoxItem;
				if (newValue != null)
				{
					savingLocationActive = true; //prevent Backward event on to change Selection
					LocationDef locDef = newValue.Content as LocationDef;
					if (locDef != null)
					{
						m_uiServices.SelectedLocation = locDef;
					}
					savingLocationActive = false;
				}
			}
		}

		/// <summary>
		/// Any change to a listed definition rebuilds the whole list, so its displayed entry and
		/// sort position are refreshed.
		/// </summary>
		private void OnLocationDefUpdated(object sender, EventArgs e)
		{
			AddLocationDefinitions();
		}

		/// <summary>
		/// Representation name comparer used for sorting locations by representation name
		/// </summary>
		private class RepresentationNameComparer : IComparer<LocationDef>
		{
			/// <summary>
			/// A null entry or an empty name compares equal to anything, so List.Sort gives such
			/// entries no defined position. Other names use string.CompareTo, which is
			/// culture-sensitive.
			/// </summary>
			public int Compare(LocationDef loc1, LocationDef loc2)
			{
				if (loc1 == null || loc2 == null)
					return 0;

				if (string.IsNullOrEmpty(loc1.Name) || string.IsNullOrEmpty(loc2.Name))
					return 0;

				return loc1.Name.CompareTo(loc2.Name);
			}
		}
	}
}

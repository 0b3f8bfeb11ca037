/*
 * Lists the application's open documents in a ribbon combo box and keeps its selection matched to
 * the shared service's active document. On load, and when a workspace opens or refreshes, the list
 * is rebuilt and then synced. An active-document change only syncs, and a closed workspace empties
 * the list. Picking an item makes that document active through the service, whose setter skips
 * unchanged values, so the resulting ActiveDocumentChanged finds the item already selected and the
 * round trip stops.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Forms;

namespace Autodesk.Map.IM.RibbonItems
{
	/// <summary>
	/// Interaction logic for RibbonSourceCtrl.xaml
	/// </summary>
	public partial class RibbonSourceCtrl : IndustryModelUserControl
	{
		private readonly RibbonSourceUIService m_uiServices;

		public RibbonSourceCtrl()
		{
			InitializeComponent();
			m_uiServices = RibbonSourceUIService.Instance;
		}

		protected override void OnIndustryModelControlUnload(object sender, RoutedEventArgs e)
		{
			m_uiServices.StateChanged -= OnUIStateChanged;
		}

		protected override void OnIndustryModelControlLoaded(object sender, RoutedEventArgs e)
		{
			m_uiServices.StateChanged += OnUIStateChanged;
			PopulateSourceListForCurrentWorkspace();
			SyncToActiveDocument();
		}

		private void OnUIStateChanged(object sender, UiStateChangeEventArgs ea)
		{
			switch (ea.Id)
			{
				case StateChangeEvent.ActiveDocumentChanged:
					SyncToActiveDocument();
					break;
				case StateChangeEvent.WorkspaceOpened:
				case StateChangeEvent.WorkspaceRefreshed:
					PopulateSourceListForCurrentWorkspace();
					SyncToActiveDocument();
					break;
				case StateChangeEvent.WorkspaceClosed:
					cmbSource.Items.Clear();
					break;
			}
		}

		private void OnComboboxSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Count > 0)
			{
				ComboBoxItem item = e.AddedItems[0] as ComboBoxItem;
				Document doc = item.Content as Document;
				m_uiServices.ActiveDocument = doc;
			}
		}

		/// <summary>
		/// Old items lose their Content before they are cleared, so they hold no reference to
		/// documents. With no active application the list stays empty.
		/// </summary>
		private void PopulateSourceListForCurrentWorkspace()
		{
			foreach (var item in cmbSource.Items)
			{
				ComboBoxItem cbi = item as ComboBoxItem;
				if (item != null)
					cbi.Content = null;
			}

			cmbSource.Items.Clear();

			if (m_uiServices.OpenDocuments != null)
			{
				foreach (Document document in m_uiServices.OpenDocuments)
				{
					var newCItem = new ComboBoxItem { Content = document, IsEnabled = true };
					cmbSource.Items.Add(newCItem);
				}
			}
		}

		/// <summary>
		/// Matches by reference. If the active document is not listed or is already selected, the
		/// selection is left as it is.
		/// </summary>
		private void SyncToActiveDocument()
		{
			if (m_uiServices.ActiveDocument != null)
			{
				ComboBoxItem toSelect = null;
				foreach (ComboBoxItem item in cmbSource.Items)
				{
					if (m_uiServices.ActiveDocument == item.Content)
					{
						toSelect = item;
						break;
					}
				}
				if (toSelect != null && toSelect != cmbSource.SelectedItem)
				{
					cmbSource.SelectedItem = toSelect;
				}
			}
		}
	}
}

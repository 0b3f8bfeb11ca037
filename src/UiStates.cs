/*
 * Lists the kinds of state change that UI handlers can be notified of, covering documents,
 * workspaces, locations, meta tables, jobs and display models, and declares the handler signature.
 */
namespace Autodesk.Map.IM.RibbonItems {
    /// <summary>
    /// Members have no explicit values, so each number follows its position from zero; inserting a
    /// member shifts all later numbers.
    /// </summary>
    public enum StateChangeEvent {
        ActiveDocumentChanged,
        DocumentDeActivated,
        WorkspaceOpened,
        WorkspaceRefreshed,
        WorkspaceClosed,
        LocationChanged,
        LocationAdded,
        LocationRemoved,
        MetaTablesCleared,
        MetaTablesLoaded,
        JobSelected,
        JobAdded,
        JobUpdated,
        JobDeleted,
        JobStateChanged,
        JobTopicStateChanged,
        DisplayModelLastUsedListChanged,
        DisplayModelSettingsRepositoryPathChanged,
        GraphicsGeneratorDisplayModelChanged,
        GraphicsGeneratorDisplayModelModified

    }

    public delegate void UiStateChangeEventHandler(object sender, UiStateChangeEventArgs ea);
}

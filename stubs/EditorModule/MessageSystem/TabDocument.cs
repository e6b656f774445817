// Stand-in for the host IDE's document system: a document shown as a tab, and the factory that opens one.
using CommunityToolkit.Mvvm.ComponentModel;
using UniformResourceName;

namespace EditorModule.MessageSystem;

public abstract class TabDocument(Guid uniqueId) : ObservableObject
{
    private string _title = string.Empty;

    public Guid UniqueId { get; } = uniqueId;

    public abstract Urn DocumentUrn { get; }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public virtual bool IsModified() => false;

    /// <summary>Called by the host when the tab closes; true lets it close.</summary>
    public virtual bool OnClose() => true;
}

public interface IDocumentFactoryV2
{
    /// <summary>The kind of document this factory opens.</summary>
    Urn DocumentUrn { get; }

    Task<TabDocument?> CreateDocument(Guid componentUId);
}

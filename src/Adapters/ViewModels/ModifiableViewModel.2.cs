/*
 * Derives a hash code from the attributes a subclass yields: seed 17, then current*31 plus each
 * attribute's hash, with 0 for null. One attribute hashing to 5 gives 532.
 */
namespace StEditor.Infrastructure.Adapters.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public abstract class ModifiableViewModel : ObservableObject, IModifiableObject
{
    public abstract IEnumerable<object> GetEqualityAttributes();

    public override int GetHashCode()
    {
        return GetEqualityAttributes()
            .Aggregate(17, (current, equalityAttribute) => current * 31 + (equalityAttribute?.GetHashCode() ?? 0));
    }
}

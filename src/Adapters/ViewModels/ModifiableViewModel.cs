/*
 * Base for view models compared by a list of attributes that each subclass supplies.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace StEditor.Infrastructure.Adapters.ViewModels;

public abstract class ModifiableViewModel : ObservableObject,
                                            IModifiableObject
{
    public abstract IEnumerable<object> GetEqualityAttributes();

    public override int GetHashCode()
    {
        unchecked
        {
            var hash = 17;
            foreach (var obj in GetEqualityAttributes())
            {
                // Example: one attribute hashing to 5 gives 17*31+5 = 532; a null attribute adds
                // 0, and overflow wraps.
                hash = hash * 31
                     + (obj == null
                            ? 0
                            : obj.GetHashCode());
            }

            return hash;
        }
    }
}

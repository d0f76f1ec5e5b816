/*
 * Observable collection of strings with no added behaviour.
 */
using System;
using System.Collections.ObjectModel;

namespace Assemble.Publisher.Common.Models
{
    public class StringList : ObservableCollection<String>
    {
    }
}

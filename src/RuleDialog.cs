/*
 * Base WPF window for rule editors; GetDialog overrides assign Rule.
 */
using System.Windows;

using Restrictor.Model;

namespace Restrictor
{
    public class RuleDialog : Window
    {
        protected Rule _rule;

        public virtual Rule Rule
        {
            get { return _rule; }
            set { _rule = value; }
        }
    }
}

/*
 * Groups a named effect's parameters and exposes one command that resets all of them. The command
 * is enabled while at least one parameter's own reset command can execute. The effect listens to
 * each parameter's CanExecuteChanged and passes it on, so the combined command is re-evaluated
 * whenever any single one changes. Replacing the Parameters list moves those subscriptions from
 * the old items to the new ones.
 */
using System;
using System.Collections.Generic;

namespace RalriBex.Recast.Wpf.Models
{
    public class Effect
    {
        private IList<IEffectParameter> parameters;

        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public IList<IEffectParameter> Parameters
        {
            get => parameters;
            // Subscriptions are made only when a list is assigned here, so items added to the list
            // afterwards are not hooked up.
            set
            {
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        parameter.ResetValue.CanExecuteChanged -= ResetValue_CanExecuteChanged;
                    }
                }

                parameters = value;

                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        parameter.ResetValue.CanExecuteChanged += ResetValue_CanExecuteChanged;
                    }
                }
            }
        }

        public RelayCommand ResetParameters { get; }

        public Effect()
        {
            Parameters = new List<IEffectParameter>();
            // The command is built after Parameters is set because its CanExecute check walks that
            // list.
            ResetParameters = new RelayCommand(ResetParametersValue, CanResetParametersValue);
        }

        private void ResetParametersValue()
        {
            foreach (var parameter in Parameters)
            {
                parameter.ResetValue?.Execute(null);
            }
        }

        private bool CanResetParametersValue()
        {
            // This stops at the first parameter that can reset. An empty list, or one where every
            // parameter has a null command, returns false and leaves the command disabled.
            foreach (var parameter in Parameters)
            {
                if (parameter.ResetValue?.CanExecute(null) ?? false)
                {
                    return true;
                }
            }

            return false;
        }

        private void ResetValue_CanExecuteChanged(object sender, EventArgs e)
        {
            // Forwards a change from any one parameter to ResetParameters through its
            // OnCanExecuteChanged.
            ResetParameters.OnCanExecuteChanged();
        }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using Common.Shared;

namespace Common.Controls
{
    public class Stepper : RadioButton
    {
        #region DependencyProperties

        /// <summary>
        /// One-based position stored as a string; it stays "" until OnInitialized sets it.
        /// </summary>
        public static readonly DependencyProperty IndexProperty =
            DependencyProperty.Register("Index", typeof(string), typeof(Stepper), new PropertyMetadata(""));

        public static DependencyProperty StateProperty =
            DependencyProperty.Register("State", typeof(SharedEnums.StepperState), typeof(Stepper), new PropertyMetadata(SharedEnums.StepperState.ToDo));

        public static DependencyProperty PositionProperty =
            DependencyProperty.Register("Position", typeof(SharedEnums.StepperPosition), typeof(Stepper), new PropertyMetadata(SharedEnums.StepperPosition.Center));

        #endregion

        #region CommonProperties

        /// <summary>
        /// Read-only wrapper; the value is written only through SetValue in OnInitialized.
        /// </summary>
        public string Index => GetValue(IndexProperty).ToString();

        public SharedEnums.StepperState State
        {
            get => (SharedEnums.StepperState)GetValue(StateProperty);
            set => SetValue(StateProperty, value);
        }

        public SharedEnums.StepperPosition Position
        {
            get => (SharedEnums.StepperPosition)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }
        #endregion

        #region Events

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // A step without a parent is rejected; the thrown message is the same one used for a
            // non-Grid parent.
            if (Parent == null)
            {
                Log.Event("Cannot create Stepper because the Container cannot be null", SharedEnums.LogLevel.Error);

                throw new Exception("Container control must be Grid");
            }

            var container = Parent as Grid;

            if (container == null)
            {
                Log.Event("Cannot create Stepper because the Container control must be Grid", SharedEnums.LogLevel.Error);

                throw new Exception("Container control must be Grid");
            }

            //position index
            var index = container.Children.IndexOf(this) + 1;
            // IndexOf is zero-based, so adding one turns the first child into "1" and the third
            // into "3".
            SetValue(IndexProperty, index.ToString());

            //position in container
            for (var i = 0; i <= container.Children.Count - 1; i++)
            {
                // The loop covers all siblings rather than just this step, so a single non-Stepper
                // child anywhere in the Grid aborts initialization.
                var step = container.Children[i] as Stepper;
                if (step == null)
                {
                    Log.Event("All controls inside must be Stepper", SharedEnums.LogLevel.Error);

                    throw new Exception("All controls inside must be Stepper");
                }

                // With three children this gives First, Center, Last; with a single child, i is 0,
                // so it becomes First and never Last.
                if (i == 0)
                { step.Position = SharedEnums.StepperPosition.First; }
                else if (i == container.Children.Count - 1)
                { step.Position = SharedEnums.StepperPosition.Last; }
                else
                { step.Position = SharedEnums.StepperPosition.Center; }
            }
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);

            var container = Parent as Grid;

            if (container == null)
            {
                Log.Event("Cannot create Stepper because the Container control must be Grid", SharedEnums.LogLevel.Error);

                throw new Exception("Container control must be Grid");
            }

            var ind = container.Children.IndexOf(this);
            for (var i = 0; i <= container.Children.Count - 1; i++)
            {
                var step = container.Children[i] as Stepper;
                if (step == null)
                {
                    Log.Event("All controls inside must be Stepper", SharedEnums.LogLevel.Error);

                    throw new Exception("All controls inside must be Stepper");
                }

                if (i < ind)
                {
                    step.State = SharedEnums.StepperState.Done;
                }
                else if (i > ind)
                {
                    step.State = SharedEnums.StepperState.ToDo;
                }
                else
                {
                    step.State = SharedEnums.StepperState.Doing;
                }
            }
        }
        #endregion
    }
}

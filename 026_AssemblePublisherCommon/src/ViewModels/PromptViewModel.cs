/*
 * Backs a prompt dialog with a title, a message and one or two buttons. The constructor turns a
 * MessageBoxButton choice into accept and cancel labels. Accept and Cancel publish a
 * DialogResult<bool> through the event aggregator, holding this view model and true or false, so a
 * listener can tell which button was pressed.
 */
using Assemble.Publisher.Common.Events;
using Caliburn.Micro;
using System;
using System.Windows;

namespace Assemble.Publisher.Common.ViewModels
{
    public class PromptViewModel : DialogViewModel
    {
        private readonly IEventAggregator _eventAggregator;
        private string _content;
        private string _acceptLabel;
        private string _cancelLabel;

        public PromptViewModel(string displayName, string content, MessageBoxButton buttons, IEventAggregator eventAggregator)
        {
            DisplayName = displayName;
            Content = content;
            InitializeButtons(buttons);
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Only OK, OKCancel and YesNo are supported. OK leaves CancelLabel null for a
        /// single-button prompt, and any other value, such as YesNoCancel, throws
        /// ArgumentOutOfRangeException out of the constructor.
        /// </summary>
        private void InitializeButtons(MessageBoxButton buttons)
        {
            if (buttons == MessageBoxButton.OK)
            {
                AcceptLabel = "OK";
                CancelLabel = null;
            }
            else if (buttons == MessageBoxButton.OKCancel)
            {
                AcceptLabel = "OK";
                CancelLabel = "Cancel";
            }
            else if (buttons == MessageBoxButton.YesNo)
            {
                AcceptLabel = "Yes";
                CancelLabel = "No";
            }
            else
            {
                throw new ArgumentOutOfRangeException("Invalid Button specification: " + buttons);
            }
        }

        public string Content
        {
            get => _content;
            set
            {
                if (value == _content)
                    return;

                _content = value;
                NotifyOfPropertyChange(() => Content);
            }
        }

        public string AcceptLabel
        {
            get => _acceptLabel;
            set
            {
                if (value == _acceptLabel)
                    return;

                _acceptLabel = value;
                NotifyOfPropertyChange(() => AcceptLabel);
            }
        }

        public string CancelLabel
        {
            get => _cancelLabel;
            set
            {
                if (value == _cancelLabel)
                    return;

                _cancelLabel = value;
                NotifyOfPropertyChange(() => CancelLabel);
            }
        }

        /// <summary>
        /// With YesNo, Accept is the Yes button, so a listener receives true for Yes here and false
        /// for No from Cancel.
        /// </summary>
        public override void Accept()
        {
            _eventAggregator.PublishOnCurrentThreadAsync(new DialogResult<bool>(this, true));
        }

        public override void Cancel()
        {
            _eventAggregator.PublishOnCurrentThreadAsync(new DialogResult<bool>(this, false));
        }
    }
}

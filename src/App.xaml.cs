/*
 * Holds objects the views share: the line interface, its view model and the running operation's
 * state.
 */
using System.Windows;
using Communication;

namespace ECUFlasher
{
    public partial class App : Application
    {
        /// <summary>
        /// Typed as the base class; KWP2000 requests need a cast to KWP2000Interface.
        /// </summary>
        public CommunicationInterface CommInterface { get; } = new KWP2000Interface(new KLinePort());
        public KWP2000Interface_ViewModel CommInterfaceViewModel { get; } = new KWP2000Interface_ViewModel();

        public bool OperationInProgress { get; set; }
        /// <summary>
        /// -1 while an operation's progress is unknown.
        /// </summary>
        public int PercentOperationComplete { get; set; }
        public Shared.Operation CurrentOperation { get; set; }
    }
}

/*
 * Carries the outcome of one command to OnBTCommandReceive handlers: the command, how it ended,
 * and the result it produced, which is a vessel, terminal or communication status, or a list of
 * mailbox entries. The status constructor leaves listFindAll null, and the two list constructors
 * pass null for all three status objects, so a handler reads the field that matches btCommand.
 */
using System.Collections.Generic;

namespace Sydalix.Util.TrakerLibrary.BTLibrary
{
    /// <summary>
    /// The end of a PortEngine command, with what it read.
    /// </summary>
    public class BTCommandArgs
    {
        public BTCommand btCommand;
        public BTCommandStatus commandStatus;
        public VesselStatus vesselStatus;
        public TrakerStatus trakerStatus;
        public CommunicationStatus communicationStatus;
        public List<FindFileResponse> listFindAll;

        public BTCommandArgs( BTCommand command, BTCommandStatus status, VesselStatus vesselStatus, TrakerStatus trakerStatus, CommunicationStatus communicationStatus )
        {
            this.btCommand = command;
            this.commandStatus = status;
            this.vesselStatus = vesselStatus;
            this.trakerStatus = trakerStatus;
            this.communicationStatus = communicationStatus;
        }

        /// <summary>
        /// PortEngine clears its list once the handlers return, so a copy is kept.
        /// </summary>
        public BTCommandArgs( BTCommand command, List<FindFileResponse> list, BTCommandStatus status )
            : this( command, status, null, null, null )
        {
            this.listFindAll = new List<FindFileResponse>( list );
        }

        public BTCommandArgs( BTCommand command, FindFileResponse file, BTCommandStatus status )
            : this( command, status, null, null, null )
        {
            // A single find result is wrapped in a one-entry list, so it is read through
            // listFindAll just as a find-all result is.
            this.listFindAll = new List<FindFileResponse> { file };
        }
    }
}

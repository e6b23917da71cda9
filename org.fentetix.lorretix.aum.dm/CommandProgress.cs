//
//  LORRETIX.AUM.DeploymentManager.CommandProgress
//
namespace org.fentetix.lorretix.aum.dm
{
    /// <summary>Describes how far a deployment command has progressed.</summary>
    public class CommandProgress
    {
        /// <summary>Constructs a progress report.</summary>
        /// <param name="stepDescription">string - description of the current step.</param>
        /// <param name="currentStep">int - the step the command is on.</param>
        /// <param name="totalSteps">int - the total number of steps of the command.</param>
        public CommandProgress(string stepDescription, int currentStep, int totalSteps)
        {
            // Values are stored unchecked. When built by DeploymentCommand.notify, currentStep
            // ranges from 0 to totalSteps, because incStep stops at getNumberOfSteps().
            this.myStepDescription = stepDescription;
            this.myCurrentStep = currentStep;
            this.myTotalSteps = totalSteps;
        }
        #region Public Properties
        /// <summary>string - description of the current step.</summary>
        public string StepDesciption
        {
            get
            {
                return this.myStepDescription;
            }
            set
            {
                this.myStepDescription = value;
            }
        }
        /// <summary>int - the step the command is on.</summary>
        public int CurrentStep
        {
            get
            {
                return this.myCurrentStep;
            }
            set
            {
                this.myCurrentStep = value;
            }
        }
        /// <summary>int - the total number of steps of the command.</summary>
        public int TotalSteps
        {
            get
            {
                return this.myTotalSteps;
            }
            set
            {
                this.myTotalSteps = value;
            }
        }
        #endregion
        #region Private Members
        private int myCurrentStep;
        private int myTotalSteps;
        /// <summary>
        /// The constructor always overwrites this initializer, so a null stepDescription stays
        /// null.
        /// </summary>
        private string myStepDescription = string.Empty;
        #endregion
    }
}

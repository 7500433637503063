using CANOpenManager;
using CommonToolLibrary;
using CommonToolLibrary.Loggers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;


namespace CANGeneratedDisplay
{
    public partial class DynamicControl_SubmitButton_v10 : UserControl, IDynamicControl
    {
		#region Fields

		private IDynamicParameters m_dynamicControlParameters;

		#endregion Fields
		//--------------------------------------------------------------------------------

		#region Interface Methods
		
		/// <summary>
		/// Represents a control that changes its content dynamically based on the SDO information provided during call to 'SetUpControl'.
		/// </summary>
		/// <param name="parameters">A container for the required parameters the common dynamic control requires in order to properly interpret and display SDO data</param>
		public DynamicControl_SubmitButton_v10(IDynamicParameters parameters)
        {
            m_dynamicControlParameters = parameters;

            InitializeComponent();
            SetupControl();
        }
        //-----------------------

        /// <summary>
        /// This method will perform data validation on the user specified values. 
        /// </summary>
        public ExitCodes Validate(out string result)
        {
            // There is nothing to validate or store here. The page-wide work is requested through
            // ActionRequested in the click handler.
            result = String.Empty;
            return ExitCodes.Success;
        }
        //-----------------------

        public ExitCodes CommitChanges()
        {
            return ExitCodes.Success;
        }
        //-----------------------
     
        /// <summary>
		/// This method will replace all SDO values to their (sub)index defined default value. 
		/// </summary>
		/// <returns>
        /// <para>Success - To note the operation has executed successfully</para>
		/// </returns>
		public ExitCodes ResetToFactoryDefault()
        {
            return ExitCodes.Success;
        }
        //-----------------------

        /// <summary>
        /// This method will reread the parameters from the Objection Dictionary. The param->Valude is updated, not the device.
        /// </summary>
        public ExitCodes RereadControlParameters()
        {
            return ExitCodes.Success;
        }
        //----------------------- 




        #endregion Interface Methods

        //--------------------------------------------------------------------------------
        #region Private Helper Methods

        




        private void ControlButton_Click(object sender, EventArgs e)
        {
            // Only Yes continues to validation and commit.
            if (MessageBox.Show(m_dynamicControlParameters.VerificationText, "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;


            // The subscriber fills Result: a message string for validation, and an ExitCodes value
            // for the commit.
            RequestedActionEventArgs validate = new RequestedActionEventArgs(RequestedAction.Validate, null);
            RequestedActionEventArgs changes = new RequestedActionEventArgs(RequestedAction.CommitChanges, null);

            ActionRequested?.Invoke(this, validate);
            // A null or whitespace result means no errors were found, and only then is the commit
            // requested.
            if (String.IsNullOrWhiteSpace((string)validate.Result))
            {
                ActionRequested?.Invoke(this, changes);
                // Any commit code other than Success stops here, so no reread follows a failed
                // write.
                if ((ExitCodes)changes.Result != ExitCodes.Success)
                    return;
			}
            else
            {
                MessageBox.Show(((string)validate.Result), "Errors in page found!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
			}

            // DeviceReread takes precedence. When it is set, controls are recreated and
            // ParameterReread is ignored.
            if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.DeviceReread))
                ActionRequested?.Invoke(this, new RequestedActionEventArgs(RequestedAction.RecreateControls, null));
            else
            {
				if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.ParameterReread))
					ActionRequested?.Invoke(this, new RequestedActionEventArgs(RequestedAction.RereadControlParameters, null));
            }
        }

        /// <summary>
		/// This method will configure the common dynamic control based on which extended properties that were provided 
		/// </summary>
		private void SetupControl()
        {
            ResetDefaultButton.Text = m_dynamicControlParameters.Caption;
            // Without READ_WRITE access the button is disabled and submitting is impossible.
            ResetDefaultButton.Enabled = m_dynamicControlParameters.Access.HasFlag(Access.READ_WRITE);
            ControlToolTip.SetToolTip(ResetDefaultButton, m_dynamicControlParameters.Description);
        }
        //-----------------------

        #endregion Private Helper Methods
        //--------------------------------------------------------------------------------

        #region EventHandlers

        public event EventHandler<RequestedActionEventArgs> ActionRequested;

        #endregion EventHandlers
	}
}

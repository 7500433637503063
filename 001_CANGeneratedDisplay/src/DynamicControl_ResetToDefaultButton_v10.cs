using CANOpenManager;
using CommonToolLibrary;
using CommonToolLibrary.Loggers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;


namespace CANGeneratedDisplay
{
    public partial class DynamicControl_ResetToDefaultButton_v10 : UserControl, IDynamicControl
    {
		#region Fields

		/// <summary>
		/// Supplies caption, access, description and confirmation text. This button holds no value
		/// of its own.
		/// </summary>
		private IDynamicParameters m_dynamicControlParameters;

		#endregion Fields
		//--------------------------------------------------------------------------------

		#region Interface Methods
		
		/// <summary>
		/// Represents a control that changes its content dynamically based on the SDO information provided during call to 'SetUpControl'.
		/// </summary>
		/// <param name="parameters">A container for the required parameters the common dynamic control requires in order to properly interpret and display SDO data</param>
		public DynamicControl_ResetToDefaultButton_v10(IDynamicParameters parameters)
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
            // With no editable value, validation, commit, reset and reread all return Success
            // without doing anything.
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
            // Any answer other than Yes returns without raising the event.
            if (MessageBox.Show(m_dynamicControlParameters.VerificationText, "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // The reset itself is done by the ActionRequested subscriber. With no subscriber,
            // nothing happens.
            ActionRequested?.Invoke(this, new RequestedActionEventArgs(RequestedAction.ResetToFactoryDefault, null));
        }
        //-----------------------

        /// <summary>
		/// This method will configure the common dynamic control based on which extended properties that were provided 
		/// </summary>
		private void SetupControl()
        {
            ControlButton.Text = m_dynamicControlParameters.Caption;
            // Without READ_WRITE access the button is disabled, so the reset cannot be
            // requested.
            ControlButton.Enabled = m_dynamicControlParameters.Access.HasFlag(Access.READ_WRITE);
            ControlToolTip.SetToolTip(ControlButton, m_dynamicControlParameters.Description);
        }
        //-----------------------

        #endregion Private Helper Methods
        //--------------------------------------------------------------------------------

        #region EventHandlers

        public event EventHandler<RequestedActionEventArgs> ActionRequested;

        #endregion EventHandlers
	}
}

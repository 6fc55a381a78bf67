using System.ComponentModel;

namespace OnBaseConnectorCore
{
	/// <summary>
	/// The outcome of a connector operation. Each error member's Description is the resource key
	/// of the message that ConnectorOperationResult.ToErrorMsg shows.
	/// </summary>
	public enum ConnectorOperationResultID
	{
		OK,
		Canceled,
		[Description("ErrMsgCheckOutConflict")]
		CheckOutConflict,
		[Description("ErrMsgCheckOutBySameUser")]
		CheckOutBySameUser,
		[Description("ErrMsgAlreadyOpened")]
		AlreadyOpened,
		[Description("ErrMsgOpenFailed")]
		OpenFailed,
		[Description("ErrMsgUpdateFailed")]
		UpdateFailed,
		[Description("ErrMsgCreateFailed")]
		CreateFailed,
		[Description("ErrMsgAppendFailed")]
		AppendFailed,
		[Description("ErrMsgNoSaveReadOnly")]
		NoSaveReadOnly
	}
}

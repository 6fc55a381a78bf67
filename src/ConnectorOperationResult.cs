/*
 * Models the outcome of a connector operation as an ID, a message and an optional OnBase service
 * error, with subclasses that fix the ID for success, cancellation and check-out conflicts.
 * Connector keeps one instance in its static OperationResult and turns a non-OK one into a dialog
 * through ToErrorMsg and OnBaseErrorString.
 */
using System.Text;

using Hyland.Public;
using OnBaseConnectorCore.Properties;

namespace OnBaseConnectorCore
{
	/// <summary>
	/// Lets developers return error codes to the API-consuming client via the ReportError(ConnectorOperationResult cor) method
	/// </summary>
	public class ConnectorOperationResult
	{
		/// <summary>
		/// The enum description serves as a resource key. Without a Description attribute,
		/// GetDescription returns the member name, which is then looked up instead. The else branch
		/// is reached only when the description is empty.
		/// </summary>
		public virtual string ToErrorMsg()
		{
			var desc = this.ID.GetDescription();
			if (!string.IsNullOrEmpty(desc))
			{
				return Resources.ResourceManager.GetString(desc);
			}
			else
			{
				return this.ID.ToString();
			}
		}

		/// <summary>
		/// Only these two IDs are treated specially by Connector; every other ID counts as a
		/// failure.
		/// </summary>
		public bool IsOK { get { return this.ID == ConnectorOperationResultID.OK; } }
		public bool IsCanceled { get { return this.ID == ConnectorOperationResultID.Canceled; } }

		public ConnectorOperationResultID ID { get; protected set; }
		public string Message { get; set; }

		public IServiceError OnBaseError { get; set; }
		/// <summary>
		/// Returns "" when no OnBase error is attached, so it can go straight into a dialog.
		/// </summary>
		public string OnBaseErrorString
		{
			get {
				if (OnBaseError != null) return OnBaseError.Message;
				return "";
			}
		}

		public ConnectorOperationResult(ConnectorOperationResultID id, string message = "")
		{
			ID = id;
			Message = message;
			OnBaseError = null;
		}
	}

	public class COR_OK : ConnectorOperationResult
	{
		public COR_OK()
			: base(ConnectorOperationResultID.OK, "OK")
		{}
	}

	public class COR_Canceled : ConnectorOperationResult
	{
		public COR_Canceled()
			: base(ConnectorOperationResultID.Canceled, "Canceled")
		{ }
	}

	/// <summary>
	/// Carries any ID, including OK, so the ID decides how it is handled.
	/// </summary>
	public class COR_GeneralError : ConnectorOperationResult
	{
		public COR_GeneralError(ConnectorOperationResultID id, string message = "")
			: base(id, message)
		{ }
	}

	/// <summary>
	/// Marks a check-out conflict and records the user id passed in.
	/// </summary>
	public class COR_CheckedOutByOtherUser : ConnectorOperationResult
	{
		public COR_CheckedOutByOtherUser(string userId, string message = "")
			:base(ConnectorOperationResultID.CheckOutConflict, message)
		{
			UserId = userId;
		}

		public string UserId { get; set; }
	}

	/// <summary>
	/// Marks a check-out by the same user and records the UniqueId passed in.
	/// </summary>
	public class COR_NoOverWriteCheckedOutBySameUser : ConnectorOperationResult
	{
		public COR_NoOverWriteCheckedOutBySameUser(string docUniqId, string message = "")
			: base(ConnectorOperationResultID.CheckOutBySameUser, message)
		{
			CheckedOutDocUniqId = docUniqId;
		}

		public string CheckedOutDocUniqId { get; set; }
	}
}

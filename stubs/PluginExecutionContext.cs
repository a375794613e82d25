// Stands in for the CRM platform that hosts the plug-in: the execution context of one call.
using System;
using Microsoft.Xrm.Sdk;

namespace VATCalculationPlugin.Stubs
{
	/// <summary>
	/// An execution context whose properties the caller sets, as the platform would for one event.
	/// </summary>
	public class PluginExecutionContext : IPluginExecutionContext
	{
		/// <summary>Pipeline stage; 40 is post-operation.</summary>
		public int Stage { get; set; }

		/// <summary>Context of the call that led to this one.</summary>
		public IPluginExecutionContext ParentContext { get; set; }

		/// <summary>Business unit of the user.</summary>
		public Guid BusinessUnitId { get; set; }

		/// <summary>Id shared by the calls of one operation.</summary>
		public Guid CorrelationId { get; set; }

		/// <summary>How deeply this call is nested; 1 for a call from a user.</summary>
		public int Depth { get; set; }

		/// <summary>User who started the operation.</summary>
		public Guid InitiatingUserId { get; set; }

		/// <summary>Parameters of the request.</summary>
		public ParameterCollection InputParameters { get; set; }

		/// <summary>Whether the call runs offline.</summary>
		public bool IsExecutingOffline { get; set; }

		/// <summary>Whether the call runs inside the database transaction.</summary>
		public bool IsInTransaction { get; set; }

		/// <summary>Whether an offline call is played back.</summary>
		public bool IsOfflinePlayback { get; set; }

		/// <summary>Isolation mode of the plug-in.</summary>
		public int IsolationMode { get; set; }

		/// <summary>Message, such as "Update".</summary>
		public string MessageName { get; set; }

		/// <summary>Synchronous (0) or asynchronous (1).</summary>
		public int Mode { get; set; }

		/// <summary>When the operation was created.</summary>
		public DateTime OperationCreatedOn { get; set; }

		/// <summary>Id of the operation.</summary>
		public Guid OperationId { get; set; }

		/// <summary>Id of the organization.</summary>
		public Guid OrganizationId { get; set; }

		/// <summary>Name of the organization.</summary>
		public string OrganizationName { get; set; }

		/// <summary>Parameters of the response.</summary>
		public ParameterCollection OutputParameters { get; set; }

		/// <summary>Step that registered the plug-in.</summary>
		public EntityReference OwningExtension { get; set; }

		/// <summary>Images of the record after the operation.</summary>
		public EntityImageCollection PostEntityImages { get; set; }

		/// <summary>Images of the record before the operation.</summary>
		public EntityImageCollection PreEntityImages { get; set; }

		/// <summary>Id of the record the message is about.</summary>
		public Guid PrimaryEntityId { get; set; }

		/// <summary>Logical name of the record the message is about.</summary>
		public string PrimaryEntityName { get; set; }

		/// <summary>Id of the request.</summary>
		public Guid? RequestId { get; set; }

		/// <summary>Logical name of a second entity, for messages that have one.</summary>
		public string SecondaryEntityName { get; set; }

		/// <summary>Values shared between plug-ins of one operation.</summary>
		public ParameterCollection SharedVariables { get; set; }

		/// <summary>User the plug-in runs as.</summary>
		public Guid UserId { get; set; }
	}
}

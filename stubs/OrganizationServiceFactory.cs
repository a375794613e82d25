// Stands in for the CRM platform that hosts the plug-in: its organization service factory.
using System;
using Microsoft.Xrm.Sdk;

namespace VATCalculationPlugin.Stubs
{
	/// <summary>
	/// Hands out one organization service for every user.
	/// </summary>
	public class OrganizationServiceFactory : IOrganizationServiceFactory
	{
		readonly IOrganizationService service;

		/// <summary>
		/// Takes the service that every call hands out.
		/// </summary>
		public OrganizationServiceFactory(IOrganizationService service)
		{
			this.service = service;
		}

		/// <summary>
		/// Returns the service; the stand-in checks no user rights.
		/// </summary>
		public IOrganizationService CreateOrganizationService(Guid? userId)
		{
			return service;
		}
	}
}

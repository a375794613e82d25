// Stands in for the CRM platform that hosts the plug-in: its organization service, holding the
// records in memory. Only the calls that the plug-in and its example make are served.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace VATCalculationPlugin.Stubs
{
	/// <summary>
	/// An organization service that keeps its records in memory, by logical name and id.
	/// </summary>
	public class InMemoryOrganizationService : IOrganizationService
	{
		readonly Dictionary<Tuple<string, Guid>, Entity> records = new Dictionary<Tuple<string, Guid>, Entity>();

		/// <summary>
		/// Stores a copy of the entity, under a new id when it has none, and returns the id.
		/// </summary>
		public Guid Create(Entity entity)
		{
			var id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
			var record = Copy(entity, null);
			record.Id = id;
			records[Tuple.Create(entity.LogicalName, id)] = record;
			return id;
		}

		/// <summary>
		/// Returns the ColumnSet's columns that the record holds; faults when there is no such record.
		/// </summary>
		public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
		{
			return Copy(Find(entityName, id), columnSet);
		}

		/// <summary>
		/// Merges the entity's attributes into the stored record; faults when there is no such record.
		/// </summary>
		public void Update(Entity entity)
		{
			var record = Find(entity.LogicalName, entity.Id);
			foreach (var attribute in Copy(entity, null).Attributes)
			{
				record[attribute.Key] = attribute.Value;
			}
		}

		/// <summary>
		/// Returns the records of a QueryExpression whose criteria are Equal conditions joined by And.
		/// A record without a condition's attribute doesn't match.
		/// </summary>
		public EntityCollection RetrieveMultiple(QueryBase query)
		{
			var expression = query as QueryExpression;
			if (expression == null || expression.Criteria.FilterOperator != LogicalOperator.And
				|| expression.Criteria.Conditions.Any(c => c.Operator != ConditionOperator.Equal))
			{
				throw new NotSupportedException("Only a QueryExpression of Equal conditions joined by And is served.");
			}

			var matches = records.Values
				.Where(r => r.LogicalName == expression.EntityName
					&& expression.Criteria.Conditions.All(c => r.Contains(c.AttributeName) && Equals(Plain(r[c.AttributeName]), c.Values[0])))
				.Select(r => Copy(r, expression.ColumnSet));
			return new EntityCollection(matches.ToList());
		}

		/// <summary>
		/// Not called by the plug-in.
		/// </summary>
		public void Delete(string entityName, Guid id)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Not called by the plug-in.
		/// </summary>
		public OrganizationResponse Execute(OrganizationRequest request)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Not called by the plug-in.
		/// </summary>
		public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Not called by the plug-in.
		/// </summary>
		public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns the stored record, or throws the fault that the platform gives for a missing one.
		/// </summary>
		Entity Find(string entityName, Guid id)
		{
			Entity record;
			if (!records.TryGetValue(Tuple.Create(entityName, id), out record))
			{
				var message = string.Format("{0} With Id = {1} Does Not Exist", entityName, id);
				throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, message);
			}

			return record;
		}

		/// <summary>
		/// Copies the record with the given columns, or all of them when columns is null. Values that
		/// a caller could change are copied too, as the platform never hands out its own.
		/// </summary>
		static Entity Copy(Entity record, ColumnSet columns)
		{
			var copy = new Entity(record.LogicalName, record.Id);
			foreach (var attribute in record.Attributes.Where(a => columns == null || columns.Columns.Contains(a.Key)))
			{
				var money = attribute.Value as Money;
				var reference = attribute.Value as EntityReference;
				var option = attribute.Value as OptionSetValue;
				copy[attribute.Key] = money != null ? new Money(money.Value)
					: reference != null ? new EntityReference(reference.LogicalName, reference.Id)
					: option != null ? new OptionSetValue(option.Value)
					: attribute.Value;
			}

			return copy;
		}

		/// <summary>
		/// An option set value compares as its integer value in a condition.
		/// </summary>
		static object Plain(object value)
		{
			var option = value as OptionSetValue;
			return option != null ? option.Value : value;
		}
	}
}

/*
 * Recalculates the tax column of a quote, order, opportunity or invoice line after each Update of
 * that line. The constructor registers ExecutePostVATCalc for the four line entities, and the base
 * Execute dispatches to it. The method first finds the line's parent id column and validity flag.
 * It then re-reads the line and stops if the line is flagged no-tax or the parent's customer is
 * not native. Next it picks a VAT config: from the product, else from the line itself, else the
 * single active default valid for that parent type. Finally it writes tax = (baseamount -
 * manualdiscountamount) × percent / 100 back to the line.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace VATCalculationPlugin.Plugins
{
	/// <summary>
	/// PostOperation Plugin.
	/// Registration :
	///		- Message -> Update; Entity -> QuoteDetail, SalesOrderDetail, OpportunityProduct, InvoiceDetail; Post-operation
	/// </summary>    
	public class PostVATCalc : Plugin
	{
		const string BASEAMOUNT_FIELD_NAME = "baseamount";
		const string MANUALDISCOUNTAMOUNT_FIELD_NAME = "manualdiscountamount";
		const string TAX_FIELD_NAME = "tax";
		const string NOTAX_FIELD_NAME = "cyrilix_notax";
		const string PRODUCTID_FIELD_NAME = "productid";
		const string VATCONFIG_ENTITY_NAME = "cyrilix_vatconfig";
		const string VATCONFIGID_FIELD_NAME = "cyrilix_vatconfigid";
		const string VATCONFIG_DEFAULT_FIELD_NAME = "cyrilix_default";
		const string VATCONFIG_PERCENT_FIELD_NAME = "cyrilix_percent";
		const string STATECODE_FIELD_NAME = "statecode";
		/// <summary>
		/// Compared both as a query value and against OptionSetValue.Value of statecode, so it must
		/// stay the active state's option value.
		/// </summary>
		const Int32 STATECODE_ACTIVE = 0;
		const string QUOTEDETAIL_ENTITY_NAME = "quotedetail";
		const string SALESORDERDETAIL_ENTITY_NAME = "salesorderdetail";
		const string OPPORTUNITYPRODUCT_ENTITY_NAME = "opportunityproduct";
		const string INVOICEDETAIL_ENTITY_NAME = "invoicedetail";
		const string VALID_FOR_QUOTE_FIELD_NAME = "cyrilix_validforquote";
		const string VALID_FOR_OPPORTUNITY_FIELD_NAME = "cyrilix_validforopportunity";
		const string VALID_FOR_SALESORDER_FIELD_NAME = "cyrilix_validforsalesorder";
		const string VALID_FOR_INVOICE_FIELD_NAME = "cyrilix_validforinvoice";
		const string QUOTE_ID_FIELD_NAME = "quoteid";
		const string SALESORDER_ID_FIELD_NAME = "salesorderid";
		const string OPPORTUNITY_ID_FIELD_NAME = "opportunityid";
		const string INVOICE_ID_FIELD_NAME = "invoiceid";
		const string CUSTOMER_ID_FIELD_NAME = "customerid";
		const string BOOKINGGROUP_FIELD_NAME = "cyrilix_bookinggroup";
		/// <summary>
		/// Only this booking group option counts as native; any other set value makes
		/// IsCustomerForeigner return true and skips the tax.
		/// </summary>
		const int    BOOKINGGROUP_NATIVE = 278120000;

		private readonly string postImageAlias = "PostImage";
		public PostVATCalc() : base(typeof(PostVATCalc))
		{
			// Stage 40 is the post-operation stage; Execute matches these tuples on stage, message
			// and primary entity, so every registration calls the same handler.
			RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "Update", QUOTEDETAIL_ENTITY_NAME, new Action<LocalPluginContext>(this.ExecutePostVATCalc)));
			RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "Update", SALESORDERDETAIL_ENTITY_NAME, new Action<LocalPluginContext>(this.ExecutePostVATCalc)));
			RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "Update", OPPORTUNITYPRODUCT_ENTITY_NAME, new Action<LocalPluginContext>(this.ExecutePostVATCalc)));
			RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "Update", INVOICEDETAIL_ENTITY_NAME, new Action<LocalPluginContext>(this.ExecutePostVATCalc)));
		}

		protected void ExecutePostVATCalc(LocalPluginContext localContext)
		{
			if (localContext == null)
			{
				throw new ArgumentNullException("localContext");
			}

			// The Update at the end of this method re-triggers this plugin on the same line with
			// depth 2; returning here stops that loop, but it also skips any update made from
			// another plugin or workflow.
			if (localContext.PluginExecutionContext.Depth > 1)
			{
				return;
			}

			// Registration limits the entity to the four cases below, so the switch always
			// replaces these empty values.
			string validforcolumnname = "";
			string parententityidcolumnname = "";

			// set parent entity id column name
			switch (localContext.PluginExecutionContext.PrimaryEntityName)
			{
				case QUOTEDETAIL_ENTITY_NAME:
					validforcolumnname = VALID_FOR_QUOTE_FIELD_NAME;
					parententityidcolumnname = QUOTE_ID_FIELD_NAME;
					break;
				case OPPORTUNITYPRODUCT_ENTITY_NAME:
					validforcolumnname = VALID_FOR_OPPORTUNITY_FIELD_NAME;
					parententityidcolumnname = OPPORTUNITY_ID_FIELD_NAME;
					break;
				case SALESORDERDETAIL_ENTITY_NAME:
					validforcolumnname = VALID_FOR_SALESORDER_FIELD_NAME;
					parententityidcolumnname = SALESORDER_ID_FIELD_NAME;
					break;
				case INVOICEDETAIL_ENTITY_NAME:
					validforcolumnname = VALID_FOR_INVOICE_FIELD_NAME;
					parententityidcolumnname = INVOICE_ID_FIELD_NAME;
					break;
			}

			// retrieve the updated item entity record
			var recordColumns = new ColumnSet(PRODUCTID_FIELD_NAME, BASEAMOUNT_FIELD_NAME, MANUALDISCOUNTAMOUNT_FIELD_NAME, NOTAX_FIELD_NAME, VATCONFIGID_FIELD_NAME, parententityidcolumnname);
			// The line is re-read rather than taken from the Target, because an Update target
			// carries only the changed columns and the calculation needs all of them.
			Entity entity = localContext.OrganizationService.Retrieve(localContext.PluginExecutionContext.PrimaryEntityName, localContext.PluginExecutionContext.PrimaryEntityId, recordColumns);

			if (entity == null)
				return;

			// don't execute the action if the no tax field is set to true
			if (entity.Attributes.Contains(NOTAX_FIELD_NAME) && (bool)entity.Attributes[NOTAX_FIELD_NAME])
			{
				// Skipped for product and write-in lines alike.
				return;
			}

			// check if customer is native before any other thing
			if (IsCustomerForeigner(localContext.OrganizationService, entity, parententityidcolumnname))
			{
				// For a foreign customer nothing is written, so any tax already on the line stays
				// as it was.
				return;
			}

			// statecode is requested so RetrieveVatConfig can reject an inactive config.
			var vatcolumns = new ColumnSet(VATCONFIG_PERCENT_FIELD_NAME, STATECODE_FIELD_NAME);
			Entity vatConfig = null;

			// try to retrieve vat config directly form product
			if (entity.Attributes.Contains(PRODUCTID_FIELD_NAME) && entity.Attributes[PRODUCTID_FIELD_NAME] != null)
			{
				// When a product is set, only the product's config is used and the line's own
				// cyrilix_vatconfigid is ignored.
				var productReference = (EntityReference)entity.Attributes[PRODUCTID_FIELD_NAME];

				var productColumns = new ColumnSet(VATCONFIGID_FIELD_NAME);
				var productEntity = localContext.OrganizationService.Retrieve(productReference.LogicalName, productReference.Id, productColumns);
				// A product without a config leaves vatConfig null, so the default lookup below
				// applies.
				if (productEntity.Attributes.Contains(VATCONFIGID_FIELD_NAME) && productEntity.Attributes[VATCONFIGID_FIELD_NAME] != null)
				{
					vatConfig = RetrieveVatConfig(localContext.OrganizationService, (EntityReference)productEntity.Attributes[VATCONFIGID_FIELD_NAME], vatcolumns);
				}
			}
			else if (entity.Attributes.Contains(VATCONFIGID_FIELD_NAME) && entity.Attributes[VATCONFIGID_FIELD_NAME] != null)
			{
				// if manual product vat config is provided use it
				vatConfig = RetrieveVatConfig(localContext.OrganizationService, (EntityReference)entity.Attributes[VATCONFIGID_FIELD_NAME], vatcolumns);
			}
			
			// if not given or not found retrieve default vat config
			if (vatConfig == null && entity.Attributes.Contains(PRODUCTID_FIELD_NAME))
			{
				// The fallback needs an active config flagged default and valid for this parent
				// type, for example cyrilix_validforquote for a quote line.
				var query = new QueryExpression
				{
					EntityName = VATCONFIG_ENTITY_NAME,
					ColumnSet = vatcolumns,
					Criteria = new FilterExpression
					{
						FilterOperator = LogicalOperator.And,
						Conditions =
						{
							new ConditionExpression
							{
								AttributeName = STATECODE_FIELD_NAME,
								Operator = ConditionOperator.Equal,
								Values = { STATECODE_ACTIVE }
							},
							new ConditionExpression
							{
								AttributeName = VATCONFIG_DEFAULT_FIELD_NAME,
								Operator = ConditionOperator.Equal,
								Values = { true }
							},
							new ConditionExpression
							{
								AttributeName = validforcolumnname,
								Operator = ConditionOperator.Equal,
								Values = { true }
							}

						}
					}
				};

				var queryResults = localContext.OrganizationService.RetrieveMultiple(query);

				// Zero or several matching defaults leave vatConfig null, so the method returns
				// without changing the tax.
				if (queryResults.Entities.Count == 1)
				{
					vatConfig = queryResults.Entities[0];
				}
			}

			if (vatConfig == null || !vatConfig.Attributes.Contains(VATCONFIG_PERCENT_FIELD_NAME))
			{
				return;
			}

			// The percent is stored as a double, so 19.0 becomes the decimal rate 0.19.
			decimal rate = Convert.ToDecimal(((Double)vatConfig.Attributes[VATCONFIG_PERCENT_FIELD_NAME] / 100.0));

			if (!entity.Attributes.Contains(BASEAMOUNT_FIELD_NAME))
			{
				return;
			}

			var amount = (Money)entity.Attributes[BASEAMOUNT_FIELD_NAME];

			if (entity.Attributes.Contains(MANUALDISCOUNTAMOUNT_FIELD_NAME))
			{
				// Example: baseamount 100, discount 10 and rate 0.19 give an amount of 90 and tax
				// 17.1. The retrieved Money object is changed in place but is only used locally.
				amount.Value = amount.Value - ((Money)entity.Attributes[MANUALDISCOUNTAMOUNT_FIELD_NAME]).Value;
			}

			var taxAmount = new Money(amount.Value * rate);

			// A fresh entity holding only tax makes the Update touch just that column.
			var returnEntity = new Entity(localContext.PluginExecutionContext.PrimaryEntityName);
			returnEntity.Id = localContext.PluginExecutionContext.PrimaryEntityId;
			returnEntity.Attributes.Add(TAX_FIELD_NAME, taxAmount);

			localContext.OrganizationService.Update(returnEntity);
		}

		/// <summary>
		/// Follows line → parent → customer and returns true only when the customer's booking group
		/// is set and differs from native. A missing parent, customer or booking group counts as
		/// native, so tax is still calculated.
		/// </summary>
		private bool IsCustomerForeigner(IOrganizationService organizationService, Entity currentValue, string parentEntityFieldName)
		{
			if (!currentValue.Attributes.Contains(parentEntityFieldName))
			{
				return false;
			}

			// parentEntityFieldName is the column chosen by the switch in ExecutePostVATCalc, so
			// the reference points at the quote, order, opportunity or invoice.
			EntityReference parentEntityReference = (EntityReference)currentValue.Attributes[parentEntityFieldName];

			Entity parentEntity = organizationService.Retrieve(parentEntityReference.LogicalName, parentEntityReference.Id, new ColumnSet(CUSTOMER_ID_FIELD_NAME));

			if (parentEntity == null || !parentEntity.Attributes.Contains(CUSTOMER_ID_FIELD_NAME))
			{
				return false;
			}

			EntityReference customerReference = (EntityReference)parentEntity.Attributes[CUSTOMER_ID_FIELD_NAME];

			// The customer reference's own LogicalName is used, so either entity type it points to
			// is read the same way.
			Entity customerEntity = organizationService.Retrieve(customerReference.LogicalName, customerReference.Id, new ColumnSet(BOOKINGGROUP_FIELD_NAME));

			if (customerEntity == null || !customerEntity.Attributes.Contains(BOOKINGGROUP_FIELD_NAME))
			{
				return false;
			}

			// Booking group is native true we find local customer
			if (((OptionSetValue)customerEntity.Attributes[BOOKINGGROUP_FIELD_NAME]).Value == BOOKINGGROUP_NATIVE)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns the config only while its statecode is active; a null result makes the caller
		/// try the default config, which it does only when the line contains productid.
		/// </summary>
		private Entity RetrieveVatConfig(IOrganizationService service, EntityReference vatRef, ColumnSet vatColumns)
		{
			Entity vat = service.Retrieve(vatRef.LogicalName, vatRef.Id, vatColumns);

			// if direct vat config is inactive fetch default vat
			if (vat.Attributes.Contains(STATECODE_FIELD_NAME) && ((OptionSetValue)vat.Attributes[STATECODE_FIELD_NAME]).Value != STATECODE_ACTIVE)
			{
				vat = null;
			}

			return vat;
		}
	}
}

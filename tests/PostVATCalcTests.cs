using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using VATCalculationPlugin.Plugins;
using VATCalculationPlugin.Stubs;
using Xunit;

namespace VATCalculationPlugin.Tests
{
	/// <summary>
	/// Runs PostVATCalc with the platform stand-in, as the platform runs it after a line's Update,
	/// and checks the tax stored on the line. Every line has base 200 and discount 20.
	/// </summary>
	public class PostVATCalcTests
	{
		const int Domestic = 278120000;
		static readonly string[] Parents = { "quote", "salesorder", "opportunity", "invoice" };
		readonly InMemoryOrganizationService service = new InMemoryOrganizationService();
		readonly StringWriter trace = new StringWriter();

		/// <summary>
		/// The four line entities, each with its parent entity.
		/// </summary>
		public static readonly object[][] LineEntities =
		{
			new object[] { "quotedetail", "quote" },
			new object[] { "salesorderdetail", "salesorder" },
			new object[] { "opportunityproduct", "opportunity" },
			new object[] { "invoicedetail", "invoice" },
		};

		/// <summary>
		/// A product line is taxed by the product's active configuration.
		/// </summary>
		[Theory]
		[MemberData(nameof(LineEntities))]
		public void ProductLineIsTaxedByItsConfiguration(string lineEntity, string parent)
		{
			var line = Line(lineEntity, parent, Domestic);
			line["productid"] = Product(Config(25, 0, false));
			Assert.Equal(45m, Run(line));
		}

		/// <summary>
		/// A product without a configuration takes the active default valid for the line's parent
		/// type, not the one valid for the other types.
		/// </summary>
		[Theory]
		[MemberData(nameof(LineEntities))]
		public void ProductWithoutConfigurationTakesTheDefaultOfItsParentType(string lineEntity, string parent)
		{
			Config(10, 0, true, parent);
			Config(20, 0, true, Parents.Where(p => p != parent).ToArray());
			var line = Line(lineEntity, parent, Domestic);
			line["productid"] = Product(null);
			Assert.Equal(18m, Run(line));
		}

		/// <summary>
		/// An inactive product configuration gives way to the one matching default; with none or
		/// two of them the tax stays unset.
		/// </summary>
		[Theory]
		[InlineData(1, 18.0)]
		[InlineData(0, null)]
		[InlineData(2, null)]
		public void InactiveConfigurationTakesTheOneDefault(int defaults, double? expected)
		{
			for (var i = 0; i < defaults; i++)
			{
				Config(10, 0, true, "quote");
			}

			var line = Line("quotedetail", "quote", Domestic);
			line["productid"] = Product(Config(25, 1, false));
			Assert.Equal(expected, (double?)Run(line));
		}

		/// <summary>
		/// A write-in line takes its own configuration, gets none when marked no tax, and seeks no
		/// default.
		/// </summary>
		[Theory]
		[InlineData(true, false, 45.0)]
		[InlineData(true, true, null)]
		[InlineData(false, false, null)]
		public void WriteInLineTakesItsOwnConfiguration(bool ownConfig, bool noTax, double? expected)
		{
			Config(10, 0, true, "quote");
			var line = Line("quotedetail", "quote", Domestic);
			line["cyrilix_notax"] = noTax;
			if (ownConfig)
			{
				line["cyrilix_vatconfigid"] = Config(25, 0, false);
			}

			Assert.Equal(expected, (double?)Run(line));
		}

		/// <summary>
		/// No tax for a product line marked no tax, a foreign customer, a nested call or a line
		/// without base amount; a customer without booking group is domestic.
		/// </summary>
		[Theory]
		[InlineData(true, Domestic, 1, true, null)]
		[InlineData(false, 278120001, 1, true, null)]
		[InlineData(false, Domestic, 2, true, null)]
		[InlineData(false, Domestic, 1, false, null)]
		[InlineData(false, null, 1, true, 45.0)]
		public void TaxIsSkippedWhereItDoesNotApply(bool noTax, int? bookingGroup, int depth, bool baseAmount, double? expected)
		{
			var line = Line("quotedetail", "quote", bookingGroup);
			line["productid"] = Product(Config(25, 0, false));
			line["cyrilix_notax"] = noTax;
			if (!baseAmount)
			{
				line.Attributes.Remove("baseamount");
			}

			Assert.Equal(expected, (double?)Run(line, "Update", 40, depth));
		}

		/// <summary>
		/// Another stage, message or entity leaves the line untouched and only traces entry and exit.
		/// </summary>
		[Theory]
		[InlineData("Update", 20, "quotedetail")]
		[InlineData("Create", 40, "quotedetail")]
		[InlineData("Update", 40, "account")]
		public void OtherEventsOnlyTrace(string message, int stage, string lineEntity)
		{
			var line = Line(lineEntity, "quote", Domestic);
			line["productid"] = Product(Config(25, 0, false));
			Assert.Null(Run(line, message, stage));
			Assert.Contains("Entered", trace.ToString());
			Assert.Contains("Exiting", trace.ToString());
		}

		/// <summary>
		/// The fault for a missing configuration reaches the caller, traced before the exit line.
		/// </summary>
		[Fact]
		public void MissingConfigurationFaultReachesTheCaller()
		{
			var line = Line("quotedetail", "quote", Domestic);
			line["productid"] = Product(new EntityReference("cyrilix_vatconfig", Guid.NewGuid()));
			Assert.Throws<FaultException<OrganizationServiceFault>>(() => Run(line));
			var exception = trace.ToString().IndexOf("Exception:", StringComparison.Ordinal);
			Assert.InRange(exception, 0, trace.ToString().IndexOf("Exiting", StringComparison.Ordinal));
		}

		/// <summary>
		/// Makes an unsaved line, base 200 and discount 20, whose parent's customer has the booking
		/// group, or none when it is null.
		/// </summary>
		Entity Line(string lineEntity, string parent, int? bookingGroup)
		{
			var account = new Entity("account");
			if (bookingGroup != null)
			{
				account["cyrilix_bookinggroup"] = new OptionSetValue(bookingGroup.Value);
			}

			var parentRecord = new Entity(parent) { ["customerid"] = Create(account) };
			return new Entity(lineEntity)
			{
				[parent + "id"] = Create(parentRecord),
				["baseamount"] = new Money(200),
				["manualdiscountamount"] = new Money(20),
			};
		}

		/// <summary>
		/// Saves a VAT configuration, flagged default or not, valid for the given parent types.
		/// </summary>
		EntityReference Config(double percent, int statecode, bool isDefault, params string[] validFor)
		{
			var config = new Entity("cyrilix_vatconfig")
			{
				["cyrilix_percent"] = percent,
				["statecode"] = new OptionSetValue(statecode),
				["cyrilix_default"] = isDefault,
			};
			foreach (var parent in Parents)
			{
				config["cyrilix_validfor" + parent] = validFor.Contains(parent);
			}

			return Create(config);
		}

		/// <summary>
		/// Saves a product with the configuration, or without one when it is null.
		/// </summary>
		EntityReference Product(EntityReference config)
		{
			var product = new Entity("product");
			if (config != null)
			{
				product["cyrilix_vatconfigid"] = config;
			}

			return Create(product);
		}

		/// <summary>
		/// Saves the entity and returns a reference to it.
		/// </summary>
		EntityReference Create(Entity entity)
		{
			return new EntityReference(entity.LogicalName, service.Create(entity));
		}

		/// <summary>
		/// Saves the line, runs the plug-in as the platform does for the event, and returns the
		/// stored tax, or null when there is none.
		/// </summary>
		decimal? Run(Entity line, string message = "Update", int stage = 40, int depth = 1)
		{
			line.Id = service.Create(line);
			var context = new PluginExecutionContext
			{
				MessageName = message,
				Stage = stage,
				Depth = depth,
				PrimaryEntityName = line.LogicalName,
				PrimaryEntityId = line.Id,
				UserId = Guid.NewGuid(),
				InitiatingUserId = Guid.NewGuid(),
				CorrelationId = Guid.NewGuid(),
			};
			new PostVATCalc().Execute(new ServiceProvider(context, new OrganizationServiceFactory(service), new TracingService(trace)));
			return service.Retrieve(line.LogicalName, line.Id, new ColumnSet("tax")).GetAttributeValue<Money>("tax")?.Value;
		}
	}
}

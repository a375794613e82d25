using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using VATCalculationPlugin.Plugins;
using VATCalculationPlugin.Stubs;

namespace VATCalculationPlugin.Example
{
	/// <summary>
	/// Does the platform's part for one line: creates its records in the stand-in, runs the plug-in
	/// as the platform does after the line's Update, and prints the tax stored on the line.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The parent entity of each line entity; the parent's id column is its name with "id".
		/// </summary>
		static readonly Dictionary<string, string> Parents = new Dictionary<string, string>
		{
			{ "quotedetail", "quote" },
			{ "salesorderdetail", "salesorder" },
			{ "opportunityproduct", "opportunity" },
			{ "invoicedetail", "invoice" },
		};

		/// <summary>
		/// Arguments: line entity, base amount, manual discount, VAT percent and, optionally, the
		/// customer's booking group. An empty argument leaves that field off.
		/// </summary>
		static int Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.Error.WriteLine("usage: example <line entity> <base amount> <manual discount> <vat percent> [<booking group>]");
				return 1;
			}

			var service = new InMemoryOrganizationService();

			var account = new Entity("account");
			Set(account, "cyrilix_bookinggroup", args.Length > 4 ? args[4] : "278120000", value => new OptionSetValue(int.Parse(value, CultureInfo.InvariantCulture)));
			var accountId = service.Create(account);

			var vatConfig = new Entity("cyrilix_vatconfig");
			vatConfig["statecode"] = new OptionSetValue(0);
			Set(vatConfig, "cyrilix_percent", args[3], value => double.Parse(value, CultureInfo.InvariantCulture));
			var product = new Entity("product");
			product["cyrilix_vatconfigid"] = new EntityReference("cyrilix_vatconfig", service.Create(vatConfig));

			var line = new Entity(args[0]);
			line["productid"] = new EntityReference("product", service.Create(product));
			Set(line, "baseamount", args[1], value => new Money(decimal.Parse(value, CultureInfo.InvariantCulture)));
			Set(line, "manualdiscountamount", args[2], value => new Money(decimal.Parse(value, CultureInfo.InvariantCulture)));
			string parentName;
			if (Parents.TryGetValue(args[0], out parentName))
			{
				var parent = new Entity(parentName);
				parent["customerid"] = new EntityReference("account", accountId);
				line[parentName + "id"] = new EntityReference(parentName, service.Create(parent));
			}

			var lineId = service.Create(line);

			var context = new PluginExecutionContext
			{
				MessageName = "Update",
				Stage = 40,
				Depth = 1,
				PrimaryEntityName = args[0],
				PrimaryEntityId = lineId,
				UserId = Guid.NewGuid(),
				InitiatingUserId = Guid.NewGuid(),
				CorrelationId = Guid.NewGuid(),
			};
			new PostVATCalc().Execute(new ServiceProvider(context, new OrganizationServiceFactory(service), new TracingService(Console.Error)));

			var stored = service.Retrieve(args[0], lineId, new ColumnSet("tax"));
			Console.WriteLine("tax: " + (stored.Contains("tax") ? stored.GetAttributeValue<Money>("tax").Value.ToString(CultureInfo.InvariantCulture) : "none"));
			return 0;
		}

		/// <summary>
		/// Sets the field to the parsed argument, or leaves it off when the argument is empty.
		/// </summary>
		static void Set(Entity entity, string field, string argument, Func<string, object> parse)
		{
			if (argument != "")
			{
				entity[field] = parse(argument);
			}
		}
	}
}

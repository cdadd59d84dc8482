// Stand-in for Unity IAP (billing service, not rebuilt here): the store initialises with no products
// and every purchase fails unpaid. Only a test's own call (TestOnly_ReportPurchase) reports a purchase.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
	public enum ProductType
	{
		Consumable,
		NonConsumable,
		Subscription
	}

	public enum PurchaseProcessingResult
	{
		Complete,
		Pending
	}

	public enum PurchaseFailureReason
	{
		PurchasingUnavailable,
		ExistingPurchasePending,
		ProductUnavailable,
		SignatureInvalid,
		UserCancelled,
		PaymentDeclined,
		DuplicateTransaction,
		Unknown
	}

	public enum InitializationFailureReason
	{
		PurchasingUnavailable,
		NoProductsAvailable,
		AppNotKnown
	}

	public interface IStoreListener
	{
		void OnInitialized(IStoreController controller, IExtensionProvider extensions);
		void OnInitializeFailed(InitializationFailureReason error);
		PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
		void OnPurchaseFailed(Product i, PurchaseFailureReason p);
	}

	public interface IStoreController
	{
		ProductCollection products { get; }
		void InitiatePurchase(string productId);
		void ConfirmPendingPurchase(Product product);
	}

	public interface IExtensionProvider
	{
	}

	public class ProductDefinition
	{
		public ProductDefinition(string id, ProductType type)
		{
			this.id = id;
			this.type = type;
		}

		public string id { get; }
		public ProductType type { get; }
	}

	public class ProductMetadata
	{
		public ProductMetadata(string localizedPriceString)
		{
			this.localizedPriceString = localizedPriceString;
		}

		public string localizedPriceString { get; }
	}

	public class Product
	{
		public Product(ProductDefinition definition, string transactionID, string receipt)
		{
			this.definition = definition;
			this.transactionID = transactionID;
			this.receipt = receipt;
			// The price text is always empty, whereas in Unity it is the store's localised price.
			metadata = new ProductMetadata(string.Empty);
		}

		public ProductDefinition definition { get; }
		public ProductMetadata metadata { get; }
		public string transactionID { get; }
		public string receipt { get; }
	}

	public class ProductCollection
	{
		public ProductCollection(Product[] all)
		{
			this.all = all;
		}

		public Product[] all { get; }
	}

	public class PurchaseEventArgs
	{
		public PurchaseEventArgs(Product purchasedProduct)
		{
			this.purchasedProduct = purchasedProduct;
		}

		public Product purchasedProduct { get; }
	}

	public class StandardPurchasingModule
	{
		static readonly StandardPurchasingModule instance = new StandardPurchasingModule();

		public static StandardPurchasingModule Instance()
		{
			return instance;
		}
	}

	public class ConfigurationBuilder
	{
		internal readonly List<ProductDefinition> products = new List<ProductDefinition>();

		/// <summary>
		/// The module argument is unused, and each call returns a new, empty builder.
		/// </summary>
		public static ConfigurationBuilder Instance(StandardPurchasingModule module)
		{
			return new ConfigurationBuilder();
		}

		public ConfigurationBuilder AddProduct(string id, ProductType type)
		{
			products.Add(new ProductDefinition(id, type));
			return this;
		}
	}

	public static class UnityPurchasing
	{
		static UnpaidStore store;

		// The billing service offers nothing: initialised at once with an empty product list.
		public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
		{
			store = new UnpaidStore(listener, builder.products);
			listener.OnInitialized(store, store);
		}

		// For tests only (nothing in the game or host calls it): reports a paid purchase of productId to
		// the listener, as a store would after payment.
		public static PurchaseProcessingResult TestOnly_ReportPurchase(string productId, string receipt)
		{
			if (store == null)
				throw new InvalidOperationException("UnityPurchasing.Initialize has not been called");
			return store.Report(productId, receipt);
		}

		// Transaction ids reported by TestOnly_ReportPurchase and not yet confirmed.
		public static IReadOnlyCollection<string> TestOnly_PendingTransactions => store == null ? Array.Empty<string>() : store.pending;

		class UnpaidStore : IStoreController, IExtensionProvider
		{
			readonly IStoreListener listener;
			readonly List<ProductDefinition> definitions;
			internal readonly List<string> pending = new List<string>();
			int transactions;

			public UnpaidStore(IStoreListener listener, List<ProductDefinition> definitions)
			{
				this.listener = listener;
				this.definitions = definitions;
				products = new ProductCollection(Array.Empty<Product>());
			}

			public ProductCollection products { get; }

			public void InitiatePurchase(string productId)
			{
				listener.OnPurchaseFailed(new Product(Definition(productId), null, null), PurchaseFailureReason.PurchasingUnavailable);
			}

			public void ConfirmPendingPurchase(Product product)
			{
				// This only drops the id from the test's pending list, since there is no store to
				// tell. Unity passes the confirmation on to the store.
				pending.Remove(product.transactionID);
			}

			internal PurchaseProcessingResult Report(string productId, string receipt)
			{
				Product product = new Product(Definition(productId), "test-transaction-" + ++transactions, receipt);
				pending.Add(product.transactionID);
				PurchaseProcessingResult result = listener.ProcessPurchase(new PurchaseEventArgs(product));
				if (result == PurchaseProcessingResult.Complete)
					pending.Remove(product.transactionID);
				return result;
			}

			ProductDefinition Definition(string productId)
			{
				return definitions.Find(d => d.id == productId) ?? new ProductDefinition(productId, ProductType.Consumable);
			}
		}
	}
}

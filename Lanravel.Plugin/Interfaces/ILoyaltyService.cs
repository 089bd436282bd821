using Lanravel.Core.Workers;
using Plugin.App.Processors;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Organization;


namespace Lanravel.Core.Interfaces
{
	public interface ILoyaltyService
	{
		/// <summary>
		/// Авторизует клиента по его уникальному идентификатору для указанного заказа.
		/// </summary>
		/// <param name="lanravelClientId">Идентификатор клиента.</param>
		/// <param name="order">Текущий заказ, к которому применяется авторизация.</param>
		/// <param name="operationService">Сервис операций кассы.</param>
		/// <param name="errorMessage">Сообщение об ошибке, если авторизация не удалась.</param>
		/// <returns><c>true</c>, если авторизация прошла успешно.</returns>
		bool TryAuthorizate(int lanravelClientId, IOrder order, IOperationService operationService, out string errorMessage);


		decimal GetBonusCount(IOrder order);

		/// <summary>
		/// Called from the payment processor's Pay with the same sum and order.
		/// </summary>
		void PayAction(decimal sum, IOrder order);
		int? GetLanravelClientIdFromScan(string scannedValue);

		/// <summary>
		/// The tuple matches the NavigatingToPaymentScreen payload, so the method is subscribed
		/// directly as the handler.
		/// </summary>
		void NavigatingOnPaymentScreenAction((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext _) tuple);
		/// <summary>
		/// Called from ReturnPayment only once an order with that id has been found.
		/// </summary>
		void RefundAction(IOrder order);
		bool OnIikoBarcodeScanned((string scannedValue, IOrder order, IOperationService operationService, IViewManager viewManager) tuple);
	}
}

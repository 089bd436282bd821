/*
 * Dialogs the plugin opens on the POS screen: check-in errors, waiting for a scan, payment
 * notices, manual code input and configuration. Two of them return a string.
 */
using System.Globalization;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Lanravel.Core.Interfaces
{
	public interface IViewService
	{
		void ShowCheckInErrorDialog(string errorMessage, IOperationService operationService, IOrder order, IViewManager vm);

		string ShowScanWaiting(IOperationService operationService, IOrder order);

		/// <summary>
		/// currencyInfo is optional and defaults to null.
		/// </summary>
		void ShowPaymentNotification(IOperationService operationService, IOrder order, string paymentName, string paymentSum, IViewManager vm, CultureInfo currencyInfo = null);

		string ShowManualCodeInput();

		void ShowConfiguration();
	}
}

/*
 * Configures the Sber integration by API key and detects Sber payments in an order.
 */
using Resto.Front.Api.Data.Orders;

namespace Lanravel.Core.Interfaces
{
	public interface ILanravelSberService
	{
		void ConfigurateSber(string apiKey);

		bool HasSberPayment(IOrder order);
	}
}

/*
 * Bonus payment operations: they find the bonus payment type, read an order's bonuses and update
 * its bonus payment.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Lanravel.Core.Interfaces
{
	public interface IPaymentService
	{
		IPaymentType GetBonusPaymentType();

		decimal GetBonusCount(IOrder order);

		decimal UpdateBonusPayment(IOrder order, decimal bonuses, IOperationService operationService);
	}
}

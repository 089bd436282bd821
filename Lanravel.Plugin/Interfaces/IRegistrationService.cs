/*
 * Checks the plugin's registration, or registers a terminal group to get an API key and store id.
 */
using System;
using Lanravel.Client.Models;

namespace Lanravel.Core.Interfaces
{
	public interface IRegistrationService
	{
		void CheckRegistration();

		(string ApiKey, string StoreId) TryRegister(LanravelConfig config, Guid terminalGroupId);
	}
}

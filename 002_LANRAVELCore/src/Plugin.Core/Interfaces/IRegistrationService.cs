using System;
using Lanravel.Client.Models;

namespace Lanravel.Core.Interfaces
{
	public interface IRegistrationService
	{
		void CheckRegistration();

		(string, string) TryRegister(LanravelConfig config, Guid terminalGroupId);
	}
}

namespace Shared.Client.Logic.Components.Controller.Exceptions;

using System;

/// <summary>
/// Thrown by sign-in code for an on-boarding failure; it has no message or data of its own.
/// </summary>
public class OnBoardingLoginException : Exception
{
}

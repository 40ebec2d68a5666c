/*
 * Carries one login-screen UI event, its kind plus optional flow data such as consent state, email
 * request data, password and message, and broadcasts it: Trigger fills a single static instance
 * and passes it to EventMGR.SendNotify.
 */
using System;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Singleton;
using Utility.Other;
using Object = UnityEngine.Object;

namespace Login
{
	public struct CanvasLoginEvent
	{
		public CanvasLoginEventType Type;
		public LoginEventType LoginEventType;
		public LoginEventType LoginBackType;
		public EmailLoginRequestData EmailLoginRequestData;
		public EmailCreateRequestData EmailCreateRequestData;
		public bool Agree;
		public string Password;
		public string ActivationCode;
		public bool CbtVerifyOnly;
		public string Message;

		private static CanvasLoginEvent _event;

		public static void Trigger(CanvasLoginEventType type, LoginEventType loginEventType = LoginEventType.Agree, LoginEventType loginBackType = LoginEventType.Agree, bool agree = false, 
			EmailLoginRequestData emailLoginRequestData = null, EmailCreateRequestData emailCreateRequestData = null, string password = null, string activationCode = null, bool cbtVerifyOnly = false, string message = null)
		{
			// Every field is overwritten on each call, so an argument left out takes its parameter
			// default rather than a value from an earlier trigger.
			_event.Type = type;
			_event.LoginEventType = loginEventType;
			_event.LoginBackType = loginBackType;
			_event.Agree = agree;
			_event.EmailLoginRequestData = emailLoginRequestData;
			_event.EmailCreateRequestData = emailCreateRequestData;
			_event.Password = password;
			_event.ActivationCode = activationCode;
			_event.CbtVerifyOnly = cbtVerifyOnly;
			_event.Message = message;
			EventMGR.SendNotify(_event);
		}
	}
}

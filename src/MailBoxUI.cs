using System;
using System.Collections.Generic;

/// <summary>
/// The mail box screen: keeps the messages, marks them read and drops gifts once collected.
/// </summary>
public class MailBoxUI : Singleton<MailBoxUI>
{
	/// <summary>
	/// A mail as the server sends it: text, type, rewards, time left and whether it was read.
	/// </summary>
	[Serializable]
	public class Message
	{
		public string id;
		public string title;
		public string text;
		public MessageScroll.EMessageType messageType;
		public Dictionary<string, int> rewards;
		public long secondsLeft;
		public bool read;
	}

	public List<Message> messages = new List<Message>();

	protected override bool Persistent { get { return false; } }

	public void Read(string id)
	{
		Message message = messages.Find(x => x.id == id);
		if (message != null)
			message.read = true;
	}

	public void Collect(string id)
	{
		Read(id);
		messages.RemoveAll(x => x.id == id);
	}
}

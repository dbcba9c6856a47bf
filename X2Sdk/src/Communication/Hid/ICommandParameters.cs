namespace X2Sdk.Communication.Hid
{
	using X2Sdk.Communication.Utils;

	/// <summary>
	/// Parameters of a command, reply or event, written and read big-endian after the message ID.
	/// </summary>
	internal interface ICommandParameters
	{
		void Serialize(EndianBinaryWriter writer);

		void Deserialize(EndianBinaryReader reader);
	}
}

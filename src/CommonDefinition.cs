using System;
using System.ComponentModel;
using System.Collections;

namespace RalroVel
{
	public enum CommunicationCurrentState:byte
	{
		/// <summary>
		/// Unspecified State
		/// </summary>
		Unspecified=0,
		/// <summary>
		/// Connecting
		/// </summary>
		Connecting=1,
		/// <summary>
		/// Connected
		/// </summary>
		Connected=2,
		/// <summary>
		/// Disconnecting
		/// </summary>
		Disconnecting=3,
		/// <summary>
		/// Disconnected
		/// </summary>
		Disconnected=4,
		/// <summary>
		/// Timeout
		/// </summary>
		Timeout=5,
		/// <summary>
		/// Connection Error
		/// </summary>
		Failed=6,
		/// <summary>
		/// Dialing
		/// </summary>
		Dialing=7
	}

	public enum CommunicationProtocol:byte
	{
		/// <summary>
		/// Customized LAP-D Protocol
		/// </summary>
		[Description("Customized LAP-D Protocol")]
		CustomizedLAP_D=0,
		/// <summary>
		/// Transparent Type A
		/// </summary>
		[Description("Transparent Type A")]
		TransparentTypeA=1,
		/// <summary>
		/// Transparent Type B
		/// </summary>
		[Description("Transparent Type B")]
		TransparentTypeB=2,
		/// <summary>
		/// Transparent Type C
		/// </summary>
		[Description("Transparent Type C")]
		TransparentTypeC=3,
		/// <summary>
		/// Transparent Type D
		/// </summary>
		[Description("Transparent Type D")]
		TransparentTypeD=4
	}

	public enum DeviceType:ushort
	{
		/// <summary>
		/// Unspecified Device Type
		/// </summary>
		[Description("Unspecified Device Type")]
		Unspecified=0,

		[Description("CalviTro Devices PX-Series")]
		CalviTroDevices_PxSeries=1,
		
		[Description("In Out Control")]
		InOutControl=100,

		[Description("Jeton")] 
		Jeton=200,

		[Description("Parking")] 
		Parking=300,

		[Description("Display Board 1-3 Color")] 
		DisplayBoard1to3Color=400,

		[Description("Full Color Display Board")] 
		FullColorDisplayBoard=500,

		[Description("Exchange Rate Display Board")] 
		ExchangeRateDisplayBoard=600,

		[Description("Queue System")] 
		QueueSystem=700,

		[Description("Electronic Purse")] 
		ElectronicPurse=800,

		[Description("Fuel & Gasoline")] 
		FuelAndGasoline=900,

		[Description("Tiara")] 
		Tiara=1000,

		[Description("Virtual Device")] 
		VirtualDevice=2000,

		[Description("Face Recognition Device")] 
		FaceRecognitionDevice=2001
	}

	public enum ReaderType:int
	{
		/// <summary>
		/// First Device Reader
		/// </summary>
		[Description("Reader 1")]
		Reader1=1,

		/// <summary>
		/// Second Device Reader
		/// </summary>
		[Description("Reader 2")]
		Reader2=2,

		/// <summary>
		/// External Reader
		/// </summary>
		[Description("External Reader")]
		ExternalReader=4,

		/// <summary>
		/// Fingerprint Reader
		/// </summary>
		[Description("Fingerprint Reader")]
		FingerPrintReader=8,

		/// <summary>
		/// Smart Card Reader
		/// </summary>
		[Description("Smart Card Reader")]
		SmartCardReader=16,

		/// <summary>
		/// Keyboard
		/// </summary>
		[Description("Keyboard")]
		Keyboard=32,

		/// <summary>
		/// MagneticCardReader
		/// </summary>
		[Description("Magnetic Card Reader")]
		MagneticCardReader=64,

		/// <summary>
		/// Bar Code Card Reader
		/// </summary>
		[Description("Bar Code Card Reader")]
		BaraCodeCardReader=128,

		/// <summary>
		/// Face Recognition Reader
		/// </summary>
		[Description("Face Recognition Reader")]
		FaceRecognitionReader=160,

		/// <summary>
		/// Finger Vein Reader
		/// </summary>
		[Description("Finger Vein Reader")]
		FingerVeinReader=192
	}

	public enum EntryType:byte
	{
		/// <summary>
		/// Normal
		/// 0xED
		/// </summary>
		ET_Normal=0xED,
		
		/// <summary>
		/// In
		/// 0xE2
		/// </summary>
		ET_In=0xE2,
		
		/// <summary>
		/// Out
		/// 0xEB
		/// </summary>
		ET_Out=0xEB,

		/// <summary>
		/// LateService
		/// 0xCA
		/// </summary>
		ET_LateService=0xCA,

		/// <summary>
		/// Misson 1
		/// 0xCC
		/// </summary>
		ET_Mission1=0xCC,

		/// <summary>
		/// Misson 2
		/// 0xE7
		/// </summary>
		ET_Mission2=0xE7,

		/// <summary>
		/// Misson 3
		/// 0xE8
		/// </summary>
		ET_Mission3=0xE8,

		/// <summary>
		/// Misson 4
		/// 0xE9
		/// </summary>
		ET_Mission4=0xE9,

		/// <summary>
		/// Misson 5
		/// 0xC5
		/// </summary>
		ET_Mission5=0xC5,

		/// <summary>
		/// Misson 6
		/// 0xC6
		/// </summary>
		ET_Mission6=0xC6,

		/// <summary>
		/// Misson 7
		/// 0xC7
		/// </summary>
		ET_Mission7=0xC7,

		/// <summary>
		/// Misson 8
		/// 0xC8
		/// </summary>
		ET_Mission8=0xC8,

		/// <summary>
		/// Leave1
		/// 0xEC
		/// </summary>
		ET_Leave1=0xEC,

		/// <summary>
		/// Leave2
		/// 0xE4
		/// </summary>
		ET_Leave2=0xE4,

		/// <summary>
		/// Leave3
		/// 0xE5
		/// </summary>
		ET_Leave3=0xE5,

		/// <summary>
		/// Leave4
		/// 0xE6
		/// </summary>
		ET_Leave4=0xE6,

		/// <summary>
		/// Leave5
		/// 0xC1
		/// </summary>
		ET_Leave5=0xC1,

		/// <summary>
		/// Leave6
		/// 0xC2
		/// </summary>
		ET_Leave6=0xC2,

		/// <summary>
		/// Leave7
		/// 0xC3
		/// </summary>
		ET_Leave7=0xC3,

		/// <summary>
		/// Leave8
		/// 0xC4
		/// </summary>
		ET_Leave8=0xC4
	}

	public delegate void DisplayResponseMessageDelegate(CDisplayResponseMessage _CDisplayResponseMessage);
	
	public delegate void NetworkTransceiverStreamDelegate(byte byData);
	public delegate void NetworkFrameTransceiverEventDelegate(CNetworkSendReceivedData cNetworkSendReceivedData);
	public delegate void PacketTransceiverEventDelegate(CCalviTroPacket cCalviTroPacket);
	
	public delegate void ClientStateChangedEventDelegate(CommunicationCurrentState enNewState);

	// Network
	public delegate void NetworkConnectionChannelStateChangedEventDelegate(ushort usPortNumber, String sIP, CommunicationCurrentState enNewState);
	public delegate void NetworkConnectionDataReceivedEventDelegate(ushort usPortNumber, String sIP, byte[] byData);
}

using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using Microsoft.Win32;
using Com.OBLENIX.Config;

namespace Com.OBLENIX
{
	/// <summary>
	/// OBLENIX 政务版本类型
	/// </summary>
	public enum EDITION
	{
		/// <summary>
		/// 版本类型为 TRAIL
		/// </summary>
		TRAIL = 1,
		/// <summary>
		/// 版本类型为 TRADE
		/// </summary>
		TRADE = 2,
		/// <summary>
		/// 版本类型为 ADVANCED
		/// </summary>
		ADVANCED = 4,
		/// <summary>
		/// 版本类型为 LICENSE
		/// </summary>
		LICENSE = 8
	}

	/// <summary>
	/// 日志级别
	/// </summary>
	public enum LOG_LEVEL
	{
		/// <summary>
		/// 信息
		/// </summary>
		INFO = 1,
		/// <summary>
		/// 警告
		/// </summary>
		WARNING = 2,
		/// <summary>
		/// 错误
		/// </summary>
		ERROR = 3
	}

	/// <summary>
	/// 许可证公钥，存储不同类型的许可证类型定义
	/// </summary>
	public class GlobalConstant
	{
		/// <summary>
		/// All members are static, so an instance carries no state.
		/// </summary>
		public GlobalConstant()
		{
		}

		/// <summary>
		/// 插件的版本
		/// </summary>
		public static readonly string VERSION = "4.3.0.1";

		/// <summary>
		/// 订购版公钥
		/// </summary>
		public static readonly string PUBLIC_KEY_TRADE_EDITION = 
			"<RSAKeyValue><Modulus>" 
			+ "uUCVXO3ulm0qhrjiIKpxbtik+/D6dh4D+MHwzOaG"
			+ "jVgvfQiqHld/32be96tUeo4RWFTOalYnztQUopNq"
			+ "SkbCQTNF4dS4HQl1PDbLK44mktPiO3PYrjRmxdMp"
			+ "4aBSPhtV2Y3Z7E5qIbWqpN2vF/eolvpjDGyyrJcc"
			+ "GofFoLGLi/8="
			+ "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		/// <summary>
		/// 高级版公钥
		/// </summary>
		public static readonly string PUBLIC_KEY_ADVANCED_EDITION = 
			"<RSAKeyValue><Modulus>" 
			+ "zR186Nz7us6qBLjESmnpluA08DrlUUah0rsMmm42"
			+ "ns5fM6ZL4J6wggFGL7tBZCO8xjV++8PrNj/o6nLI"
			+ "7tCjOVutbMwyrepq3us5wG39pugnvl9S7mqqkfkA"
			+ "aN4z1uur6VeHjBW97hAmk4X0W0KmBXIUER8/5N+4"
			+ "n217pNq5fE0="
			+ "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		/// <summary>
		/// 许可证运营版公钥
		/// </summary>
		public static readonly string PUBLIC_KEY_LICENSE_EDITION =
			"<RSAKeyValue><Modulus>" 
			+ "4x2+Uq64Kr+oVQ97n/tjBORJcc6k3r4YnctTfMqz"
			+ "J8EL8zD7NLVmdy4nOZsCGDzcO0xBC8V9BPeFrmvo"
			+ "KB6MIySkVmPIy99xMV1AE+tsb3Nfhnbo2FMoubFf"
			+ "qwtzGx500f6irEJP1CH18dWcV32TXf6Pasw706pp"
			+ "G7kqhRRlTwc="
			+ "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		/// <summary>
		/// Accept-charset 请求头字段
		/// </summary>
		public static readonly string RTSP_HEADER_ACCEPT_CHARSET = "Accept-Charset";
		/// <summary>
		/// Accept-Language
		/// </summary>
		public static readonly string RTSP_HEADER_ACCEPT_LANGUAGE = "Accept-Language";
		/// <summary>
		/// User-Agent 请求头字段
		/// </summary>
		public static readonly string RTSP_HEADER_USER_AGENT = "User-Agent";
	}
}

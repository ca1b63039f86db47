/*
 * Plain data classes that the identification parsers fill. Each card-type class groups Name,
 * Address and HolderName parts, and every name or address is a raw code page byte paired with
 * decoded text. They hold no logic or validation, so whether a member is set depends only on the
 * parser that built the object.
 */
using System;

namespace CardIdentificationParsingUtilities
{
	public class Address
	{
		/// <summary>
		/// This is the first byte of the 36-byte block. It is stored as a number and never used to
		/// choose the text decoding.
		/// </summary>
		public byte CodePage { get; set; }
		public string Value { get; set; } // IA5String (35 bytes)
	}
	public class DriverCardHolderIdentification
	{
		public HolderName CardHolderName { get; set; }
		public DateTime CardHolderBirthDate { get; set; }
		public string CardHolderPreferredLanguage { get; set; }
	}
	public class WorkshopCardHolderIdentification
	{
		public Name WorkshopName { get; set; }
		public Address WorkshopAddress { get; set; }
		public HolderName CardHolderName { get; set; }
		public string CardHolderPreferredLanguage { get; set; } // IA5String (2 bytes)
	}
	public class CompanyCardHolderIdentification
	{
		public Name CompanyName { get; set; }
		public Address CompanyAddress { get; set; }
		public string CardHolderPreferredLanguage { get; set; } // IA5String (2 bytes)
	}
	public class ControlCardHolderIdentification
	{
		public Name ControlBodyName { get; set; }
		public Address ControlBodyAddress { get; set; }
		public HolderName CardHolderName { get; set; }
		public string CardHolderPreferredLanguage { get; set; } // IA5String (2 bytes)
	}
	public class CardIdentification
	{
		public byte CardIssuingMemberState { get; set; }
		public CardNumber CardNumber { get; set; }
		public Name CardIssuingAuthorityName { get; set; }
		public DateTime CardIssueDate { get; set; }
		public DateTime CardValidityBegin { get; set; }
		public DateTime CardExpiryDate { get; set; }
	}
	public class CardNumber
	{
		public string DriverIdentification { get; set; }
		public string CardReplacementIndex { get; set; }
		public string CardRenewalIndex { get; set; }
		public string OwnerIdentification { get; set; }
		public string CardConsecutiveIndex { get; set; }
	}
	public class Name
	{
		/// <summary>
		/// Filled the same way as Address: one code page byte, then 35 ASCII bytes with NULs and
		/// spaces trimmed.
		/// </summary>
		public byte CodePage { get; set; }
		public string Value { get; set; } // IA5String (35 bytes)
	}
	public class HolderName
	{
		/// <summary>
		/// Each part comes from its own 36-byte block, surname first, giving the 72 bytes that
		/// parsers skip for a holder name.
		/// </summary>
		public Name HolderSurname { get; set; }
		public Name HolderFirstNames { get; set; }
	}
}

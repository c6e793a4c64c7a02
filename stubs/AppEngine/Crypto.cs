// Sustituto de la librería AppEngine del fabricante: cifrado AES reversible de credenciales, en Base64.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AppEngine.Lib
{
	public static class Crypto
	{
		// Clave propia de este sustituto
		private static readonly byte[] key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("AppEngine.Lib.Crypto sustituto"));

		// Texto cifrado: IV aleatorio seguido del contenido cifrado
		public static string Encrypt(string expression)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				byte[] plain = Encoding.UTF8.GetBytes(expression);
				byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
				byte[] result = new byte[aes.IV.Length + cipher.Length];
				aes.IV.CopyTo(result, 0);
				cipher.CopyTo(result, aes.IV.Length);
				return Convert.ToBase64String(result);
			}
		}

		// Lanza excepción si el texto no fue cifrado con Encrypt
		public static string Decrypt(string expression)
		{
			byte[] data = Convert.FromBase64String(expression);
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				aes.IV = data.Take(16).ToArray();
				return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
			}
		}
	}
}

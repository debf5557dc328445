/*
 * Checks an RSA signature over a manifest digest string, using a public key built into the class
 * as a Base64 modulus and exponent. Verify hashes the UTF-8 bytes of the digest with SHA-256 and
 * expects PKCS#1 v1.5 padding. A null or empty signature gives false, and so does any exception
 * while importing the key or verifying. IsConfigured lets callers decide whether to demand a
 * signature at all; when it is false, Verify logs a warning and returns true.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SelneRo.MiniGame
{
    // 签名公钥（RSA 模数/指数，Base64，无空白）。
    public static class ClientManifestVerifier
    {
        private const string PublicKeyModulusB64 = "u+HET3XGK0XNkWQF8T1ed2JvE55kNBHX2jWaLUJGjprGBWiA1bRJoLJyXQOQ1jrlnzTbLFooJTXm2MSULtF8c4yw0FI17ua/DkaxRwX23TckniVVuxdD+FX+AMfTJiDHrFfiPxzIE1Kp1cOCIU9Oe+F4BI6MX+lolgcg7pH1SMCuO6gNKHbbdCdrdoQ0liBexEa7a0WZRlrxSL/alEZ5JdQ4/3BPIbTNYVmZv6C68Qi/tiZjsyKj2/Z+/lTGfhElXBWr+lhHVuHBaXz+whxeK5tGD+wT8uzGt83sa36/0iKOAePM6tqi7/18eeXZGDGVlBOQmji8+eWZiDbfLrG89adLAbtUbPLa+RrEb37M1EjuKXWM3lwjPYoi7Pw3fTjosdEj1dTc5hxyT7amKRTZgsz0NRIThKEzYUUggNNg1O+V3aG7036x3AzhFP0uLl5kkW7XrnzRR/xk0ze322l3cYjUlYSQd0kJzZ3c6Do77DwQb8fEr7XqGJCMWC/uQo9K7wB10HNGmwK+tszi+OXVROeZ8Ey0WCRl89H6cKY5/i7y7TiFq76WBHXdoI0LMn0biEDMnppWG2E0qJCAF3sRbuLPZM7TT29VqJLdzuSLHt97j32ve7CrPhHUggGoTx1qDNMD36A86/w/aDglDfLd5Y08TdpE2cRr43GXSuGFJaNFlrE=";
        private const string PublicKeyExponentB64 = "AQAB";

        /// <summary>
        /// True only when both Base64 constants have nonzero length. The downloader checks this
        /// before treating a missing .sig file as fatal.
        /// </summary>
        public static bool IsConfigured =>
            PublicKeyModulusB64.Length > 0 && PublicKeyExponentB64.Length > 0;

        // 未配置公钥时放行（仅开发期可用）
        public static bool Verify(string digest, byte[] signature)
        {
            if (!IsConfigured)
            {
                Debug.LogWarning("[ClientManifestVerifier] 未配置公钥，跳过验签（仅限开发）");
                return true;
            }

            if (signature == null || signature.Length == 0)
                return false;

            try
            {
                // The key parameters are decoded from the constants on every call, so no RSA
                // object is kept between verifications.
                var rsaParams = new RSAParameters
                {
                    Modulus = Convert.FromBase64String(PublicKeyModulusB64),
                    Exponent = Convert.FromBase64String(PublicKeyExponentB64),
                };
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(rsaParams);
                    // The signature must cover exactly these UTF-8 bytes, so any difference in the
                    // digest text, even in whitespace, makes verification return false.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(digest), signature,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[ClientManifestVerifier] 验签异常: " + e.Message);
                return false;
            }
        }
    }
}

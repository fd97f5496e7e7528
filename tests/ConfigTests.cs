/*
 * Config: the embedded servidor.cfg, then the one beside the program (here, the tests' own, with
 * a BOM, a comment and a key in another case) winning for the keys it sets.
 */
using Xunit;

namespace ZalnoRel
{
    public class ConfigTests
    {
        [Fact]
        public void ArquivoAoLadoVenceOEmbutido()
        {
            Assert.Equal(5961, Config.Porta);
            Assert.Equal("localhost", Config.Endereco);
            Assert.Equal("ZalnoRel Software", Config.Empresa);
        }
    }
}

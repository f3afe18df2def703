/*
 * Checks ASmartTermModelObjects' lookups: terminal names to models, fingerprint modes and SQL
 * column types.
 */
using System;
using System.Linq;
using SmartTermModel;
using Xunit;
using T = SmartTermModel.ASmartTermModelObjects.Terminal;

namespace SmartSuite.Tests
{
    public class SmartTermModelTests
    {
        [Fact]
        public void EveryTerminalModelIsFoundByItsStoredName()
        {
            var names = ASmartTermModelObjects.ListaTerminais();
            // Single requires each model to have exactly one stored name.
            foreach (T model in Enum.GetValues(typeof(T)))
                Assert.Equal(model, ASmartTermModelObjects.GetModel(names.Single(n => n.Value == model).Key));
            Assert.Equal(T.S_Bridge_Wifi, ASmartTermModelObjects.GetModel("S-Bridge Wifi"));
            // Lookup is case-sensitive; an unmatched name gives NoTerminal.
            Assert.Equal(T.NoTerminal, ASmartTermModelObjects.GetModel("s-bridge wifi"));
        }

        [Fact]
        public void FingerprintModesCountOnlyForBioFaceAndOnlyTheLowByte()
        {
            // 0x165 counts for S_BioFaceN while 0x102 does not.
            Assert.True(ASmartTermModelObjects.IsFingerprint(0x165, T.S_BioFaceN));
            Assert.False(ASmartTermModelObjects.IsFingerprint(0x102, T.S_BioFaceN));
            // The same mode check fails for a model other than BioFace.
            Assert.False(ASmartTermModelObjects.IsFingerprint(1, T.S_BioII));
        }

        [Fact]
        public void ColumnTypesAreWrittenAsSql()
        {
            // The identity flag appends identity(1,1).
            Assert.Equal("int identity(1,1)", ASmartTermModelObjects.GetDataType("int", "", true));
            Assert.Equal("int", ASmartTermModelObjects.GetDataType("int", "", false));
            Assert.Equal("nvarchar(50)", ASmartTermModelObjects.GetDataType("nvarchar", "50", false));
            // A decimal gets scale 2 after the given precision.
            Assert.Equal("decimal(10,2)", ASmartTermModelObjects.GetDataType("decimal", "10", false));
        }
    }
}

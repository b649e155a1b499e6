-- Sample rows for the README's example run; dates in the form the stand-in binds datetime parameters in.
INSERT INTO Cariler (CariId, Kodu, Adi) VALUES (1, 'C1', 'Ege Tekstil'), (2, 'C2', 'Marmara Gıda');
INSERT INTO Kredi (Id, No, Aciklama, DovizTuru) VALUES (1, 'K-7', 'Ticari kredi', 1);
INSERT INTO Cekler (Tur, Durumu, Vade, BorcluAdi, Tutar, Banka, VerilenCariId, SirketKodu) VALUES (2, 0, '2026-01-15 00:00:00', 'Biz', 1000, 'Ziraat', 1, 'A');
INSERT INTO Senetler (Tur, Durumu, Vade, BorcluAdi, Tutar, VerenCariId, SirketKodu) VALUES (1, 0, '2026-02-28 00:00:00', 'Marmara Gıda', 500, 2, 'A');
INSERT INTO KrediOdemePlani (KrediId, Vade, TaksitTutari, OdenenTutar, Aciklama, SirketKodu) VALUES (1, '2026-01-01 00:00:00', 300, 100, 'Taksit 3', 'A');
INSERT INTO Taahhutler (Tur, Durumu, CariId, Vade, Tutar, Aciklama, SirketKodu) VALUES (2, 0, 1, '2026-01-25 00:00:00', 250, 'Kumaş', 'A');
INSERT INTO Faturalar (No, Tur, CariId, Vade, Tutar, OdenenTutar, Aciklama, SirketKodu) VALUES ('F-1', 1, 2, '2026-01-20 00:00:00', 800, 300, 'Satış', 'A');
INSERT INTO Cekler (Tur, Durumu, Vade, Tutar, VerilenCariId, SirketKodu) VALUES (2, 0, '2026-03-01 00:00:00', 999, 1, 'A');

namespace SELVOBEX.POS.Zatca;

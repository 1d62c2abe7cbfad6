<?xml version="1.0" encoding="ISO-8859-1"?>
<solar>
	<solardata>
		<source url="http://www.hamqsl.com/solar.html">N0NBH</source>
		<updated>{{NOW-20m|dd MMM yyyy HHmm 'GMT'}}</updated>
		<solarflux>152</solarflux>
		<aindex>8</aindex>
		<kindex>2</kindex>
		<kindexnt>No Report</kindexnt>
		<xray>C1.4</xray>
		<sunspots>118</sunspots>
		<heliumline>142.6</heliumline>
		<protonflux>35</protonflux>
		<electonflux>1230</electonflux>
		<aurora>2</aurora>
		<normalization>1.99</normalization>
		<latdegree>67.5</latdegree>
		<solarwind>412.6</solarwind>
		<magneticfield>-2.1</magneticfield>
		<calculatedconditions>
			<band name="80m-40m" time="day">Fair</band>
			<band name="30m-20m" time="day">Good</band>
			<band name="17m-15m" time="day">Good</band>
			<band name="12m-10m" time="day">Fair</band>
			<band name="80m-40m" time="night">Good</band>
			<band name="30m-20m" time="night">Good</band>
			<band name="17m-15m" time="night">Fair</band>
			<band name="12m-10m" time="night">Poor</band>
		</calculatedconditions>
		<calculatedvhfconditions>
			<phenomenon name="vhf-aurora" location="northern_hemi">Band Closed</phenomenon>
			<phenomenon name="E-Skip" location="europe">Band Closed</phenomenon>
			<phenomenon name="E-Skip" location="north_america">Band Closed</phenomenon>
			<phenomenon name="E-Skip" location="europe_6m">Band Closed</phenomenon>
			<phenomenon name="E-Skip" location="europe_4m">Band Closed</phenomenon>
		</calculatedvhfconditions>
		<geomagfield>QUIET</geomagfield>
		<signalnoise>S1-S2</signalnoise>
		<fof2>7.8</fof2>
		<muffactor>NoRpt</muffactor>
		<muf>NoRpt</muf>
	</solardata>
</solar>

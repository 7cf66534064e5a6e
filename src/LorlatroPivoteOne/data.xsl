<?xml version="1.0"?>
<!-- The pivot's parts for the MelveBex web part, by the parameter pivotpart, from the XML that
     UpdateXmlDocument builds: pivot/fielddefs/fielddef (fixedcol, fixedrow) and pivot/row elements,
     each with one fixedcol and one fixedrow. Column i (fixedrow{i}) is the i-th distinct fixedrow value. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:msxsl="urn:schemas-microsoft-com:xslt" exclude-result-prefixes="msxsl">
	<xsl:param name="pivotpart"/>
	<xsl:param name="sortfield" select="'sumbyrow'"/>
	<xsl:param name="sorttype" select="'number'"/>
	<xsl:param name="sortorder" select="'descending'"/>
	<xsl:key name="fixedcol" match="fixedcol" use="."/>
	<xsl:key name="fixedrow" match="fixedrow" use="."/>
	<xsl:variable name="rows" select="/pivot/row"/>
	<xsl:variable name="columnlist">
		<xsl:for-each select="$rows/fixedrow[generate-id() = generate-id(key('fixedrow', .)[1])]">
			<xsl:sort select="."/>
			<xsl:copy-of select="."/>
		</xsl:for-each>
	</xsl:variable>
	<xsl:variable name="columns" select="msxsl:node-set($columnlist)/fixedrow"/>

	<xsl:template match="/">
		<xsl:choose>
			<xsl:when test="$pivotpart = 'headerfixedcol'">
				<xsl:copy-of select="pivot/fielddefs/fielddef[@name = 'fixedcol']"/>
			</xsl:when>
			<xsl:when test="$pivotpart = 'fixedrow'">
				<fixedrow>
					<xsl:for-each select="$columns">
						<column value="{.}" id="{@id}">
							<xsl:copy-of select="$rows/../fielddefs/fielddef[@name = 'fixedrow']/@url"/>
						</column>
					</xsl:for-each>
				</fixedrow>
			</xsl:when>
			<xsl:when test="$pivotpart = 'sumbycol'">
				<sumbycol>
					<xsl:for-each select="$columns">
						<column value="{count($rows[fixedrow = current()])}"/>
					</xsl:for-each>
				</sumbycol>
			</xsl:when>
			<xsl:when test="$pivotpart = 'summ'">
				<summ>
					<all value="{count($rows)}"/>
				</summ>
			</xsl:when>
			<xsl:when test="$pivotpart = 'data'">
				<xsl:variable name="table">
					<xsl:for-each select="$rows/fixedcol[generate-id() = generate-id(key('fixedcol', .)[1])]">
						<xsl:sort select="."/>
						<xsl:variable name="group" select="key('fixedcol', .)/.."/>
						<row fixedcol="{.}" id="{@id}">
							<xsl:for-each select="$columns">
								<xsl:attribute name="fixedrow{position() - 1}">
									<xsl:value-of select="count($group[fixedrow = current()])"/>
								</xsl:attribute>
							</xsl:for-each>
							<xsl:attribute name="sumbyrow">
								<xsl:value-of select="count($group)"/>
							</xsl:attribute>
						</row>
					</xsl:for-each>
				</xsl:variable>
				<data>
					<xsl:for-each select="msxsl:node-set($table)/row">
						<xsl:sort select="@*[name() = $sortfield]" data-type="{$sorttype}" order="{$sortorder}"/>
						<xsl:copy-of select="."/>
					</xsl:for-each>
				</data>
			</xsl:when>
		</xsl:choose>
	</xsl:template>
</xsl:stylesheet>
